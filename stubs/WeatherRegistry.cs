// Stand-in for the WeatherRegistry plug-in: weathers registered by other plug-ins get their LevelWeatherType, after
// the game's own, in the setup step; CurrentWeathers is the map of today's weather per moon, and setting it sets the
// moons' weather too.
using System.Collections.Generic;

namespace WeatherRegistry
{
    public class Weather
    {
        public string Name;
        public LevelWeatherType VanillaWeatherType = LevelWeatherType.None;
        public Weather(string name) => Name = name;
    }

    public class CurrentWeathers : Dictionary<SelectableLevel, LevelWeatherType>
    {
        public void SetWeathers(Dictionary<SelectableLevel, LevelWeatherType> weathers)
        {
            foreach (var pair in weathers) this[pair.Key] = pair.Key.currentWeather = pair.Value;
        }
    }

    public static class WeatherManager
    {
        public static readonly List<Weather> RegisteredWeathers = new();
        public static readonly CurrentWeathers CurrentWeathers = new();
        public static bool IsSetupFinished;

        public static void RegisterWeather(Weather weather) => RegisteredWeathers.Add(weather);

        // The setup step, run once the game is up.
        public static void Setup()
        {
            var next = (int)LevelWeatherType.Eclipsed;
            foreach (var weather in RegisteredWeathers) weather.VanillaWeatherType = (LevelWeatherType)(++next);
            IsSetupFinished = true;
        }
    }

    public static class WeatherController
    {
        public static void ChangeWeather(SelectableLevel level, LevelWeatherType weather) => level.currentWeather = weather;
    }
}
