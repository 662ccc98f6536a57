using WeatherRegistry;

namespace LowGravity;

/*
 * The Low Gravity weather, registered with WeatherRegistry, and whether the round stands on a moon that has it today.
 */
internal static class WeatherHook
{
    private const string Name = "Low Gravity";
    private static Weather _weather;

    internal static void Register()
    {
        _weather = new Weather(Name);
        WeatherManager.RegisterWeather(_weather);
    }

    /// <summary>
    /// WeatherRegistry gives the weather its type in its setup, so there is none before that.
    /// </summary>
    internal static bool TryGetType(out LevelWeatherType type)
    {
        type = _weather != null ? _weather.VanillaWeatherType : LevelWeatherType.None;
        return WeatherManager.IsSetupFinished && type != LevelWeatherType.None;
    }

    // Landed, not in orbit: in orbit the routed moon's weather is only what waits below.
    internal static bool TodayHere()
    {
        var so = StartOfRound.Instance;
        return so != null && !so.inShipPhase && so.currentLevel != null &&
               TryGetType(out var type) && so.currentLevel.currentWeather == type;
    }
}
