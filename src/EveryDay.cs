using HarmonyLib;
using UnityEngine;
using WeatherRegistry;

namespace LowGravity;

/*
 * EveryDay (testing): after the day's weather has been rolled, the host makes Low Gravity today's weather on every
 * moon with a day cycle.
 */
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather))]
internal static class EveryDay
{
    /// <summary>
    /// WeatherRegistry's postfix runs first, so this map is what stays set for the day.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyAfter("mrov.WeatherRegistry")]
    private static void After(StartOfRound __instance)
    {
        if (!Plugin.EveryDay.Value || __instance == null || !__instance.IsHost) return;
        if (!WeatherManager.IsSetupFinished) return;
        if (!WeatherHook.TryGetType(out var type)) return;

        // Levels without planetHasTime are left out and keep their rolled weather.
        var map = new System.Collections.Generic.Dictionary<SelectableLevel, LevelWeatherType>();
        foreach (var level in __instance.levels)
            if (level != null && level.planetHasTime)
                map[level] = type;

        WeatherManager.CurrentWeathers.SetWeathers(map);
        Plugin.Log.LogInfo($"[Testing] EveryDay: Low Gravity on all {map.Count} moons today.");
    }
}
