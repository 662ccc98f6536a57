using HarmonyLib;
using WeatherRegistry;

namespace LowGravity;

// Testing aid: with the EveryDay setting on, the host puts Low Gravity on every
// moon that has time, after WeatherRegistry has picked the day's weathers.
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather))]
static class EveryDay
{
    /// <summary>
    /// Ordered after WeatherRegistry's postfix so these settings replace its picks rather than
    /// being replaced.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyAfter("mrov.WeatherRegistry")]
    static void After(StartOfRound __instance)
    {
        if (!Plugin.EveryDay.Value || __instance == null
         || !__instance.IsHost)   // host only
            return;
        if (!WeatherManager.IsSetupFinished || !WeatherHook.TryGetType(out var t))
            return;
        var dict = new System.Collections.Generic.Dictionary<SelectableLevel, LevelWeatherType>();
        // Moons without planetHasTime keep the weather already chosen.
        foreach (var lvl in __instance.levels)
            if (lvl != null && lvl.planetHasTime)
                dict[lvl] = t;
        WeatherManager.CurrentWeathers.SetWeathers(dict);
        Plugin.Log.LogInfo($"[Testing] EveryDay: Low Gravity on all {dict.Count} moons today.");
    }
}
