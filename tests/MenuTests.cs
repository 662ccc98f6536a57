/*
 * Checks the weather buttons and the EveryDay setting against WeatherRegistry. The Low Gravity
 * type is looked up by name, buttons are pressed through Moon.Press and their replies compared,
 * and each test reads back the current weather of the test moon and the company moon. Only moons
 * with a day cycle are counted, so the company moon is left alone and the counts say 1 moon.
 */
using LowGravity;
using UnityEngine;
using WeatherRegistry;
using Xunit;

public class MenuTests : Day
{
    /// <summary>
    /// Find gives null when no weather has that name, so a missing registration makes the test fail
    /// here.
    /// </summary>
    private static LevelWeatherType LowGravityType => WeatherManager.RegisteredWeathers.Find(w => w.Name == "Low Gravity").VanillaWeatherType;

    [Fact]
    public void Every_day_gives_every_moon_with_a_day_cycle_low_gravity_after_the_roll()
    {
        Plugin.EveryDay.Value = true;
        var log = Logged(() => Moon.Round.SetPlanetsWeather());
        Assert.Equal(LowGravityType, Moon.Level.currentWeather);
        // The company moon keeps its weather, and the log counts only the one moon that was set.
        Assert.NotEqual(LowGravityType, Moon.Company.currentWeather);
        Assert.Contains("EveryDay: Low Gravity on all 1 moons today.", log);
    }

    [Fact]
    public void Every_day_does_nothing_on_a_client_when_off_or_before_WeatherRegistry_is_set_up()
    {
        // Each tuple turns off exactly one condition: being the server, the setting, or
        // WeatherRegistry's setup; any one of them off leaves the weather as it was.
        foreach (var (server, on, ready) in new[] { (false, true, true), (true, false, true), (true, true, false) })
        {
            Moon.Host.IsServer = server;
            Plugin.EveryDay.Value = on;
            WeatherManager.IsSetupFinished = ready;
            Moon.Round.SetPlanetsWeather();
            Assert.NotEqual(LowGravityType, Moon.Level.currentWeather);
        }
    }

    [Fact]
    public void This_moon_sets_its_weather_in_orbit_and_the_landing_starts_the_day()
    {
        Assert.Equal("made today a Low Gravity day on Test moon", Moon.Press("Low Gravity today on this moon"));
        // Both WeatherRegistry's record and the level's own field carry the new weather.
        Assert.Equal(LowGravityType, WeatherManager.CurrentWeathers[Moon.Level]);
        Assert.Equal(LowGravityType, Moon.Level.currentWeather);
        Moon.Land();
        Engine.Frame();
        // The landing plus one frame is enough to start the day.
        Assert.True(Gravity.Active);
    }

    [Fact]
    public void Every_moon_sets_those_with_a_day_cycle_and_clear_sets_this_one_back()
    {
        Assert.Equal("made today a Low Gravity day on all 1 moons", Moon.Press("Low Gravity today on every moon"));
        Assert.Equal(LowGravityType, Moon.Level.currentWeather);
        Assert.Equal(LevelWeatherType.None, Moon.Company.currentWeather);
        Assert.Equal("cleared the weather on Test moon", Moon.Press("Clear weather on this moon"));
        Assert.Equal(LevelWeatherType.None, Moon.Level.currentWeather);
    }

    [Fact]
    public void The_every_day_toggle_sets_the_setting_and_switched_on_every_moon()
    {
        Assert.Equal("Low Gravity on every moon, every day", Moon.Press("Every day (testing)"));
        Assert.True(Plugin.EveryDay.Value);
        Assert.Equal(LowGravityType, Moon.Level.currentWeather);
        Assert.Equal("Low Gravity back to its normal chance (from tomorrow)", Moon.Press("Every day (testing)"));
        Assert.False(Plugin.EveryDay.Value);
    }

    [Fact]
    public void Buttons_are_refused_outside_a_game_off_orbit_and_before_WeatherRegistry_is_ready()
    {
        void Refused(string reason)
        {
            foreach (var button in new[] { "Low Gravity today on this moon", "Low Gravity today on every moon", "Clear weather on this moon" })
                Assert.Equal(reason, Moon.Press(button));
            Assert.Equal(LevelWeatherType.None, Moon.Level.currentWeather);
        }

        // The reasons are tried in this order: no local player, then travelling, then landed, then
        // WeatherRegistry not ready.
        Moon.Round.localPlayerController = null;
        Refused("not in a game");
        Moon.Round.localPlayerController = Moon.Player;
        Moon.Round.travellingToNewLevel = true;
        Refused("in orbit only");
        Moon.Round.travellingToNewLevel = false;
        Moon.Land();
        Refused("in orbit only");
        // The toggle is a setting and never refused; while the buttons are, it sets no moon.
        Moon.Press("Every day (testing)");
        Assert.True(Plugin.EveryDay.Value);
        Assert.Equal(LevelWeatherType.None, Moon.Level.currentWeather);
        Moon.TakeOff();
        // After take-off the ship is back in orbit, so WeatherRegistry is the only reason left for
        // a refusal.
        WeatherManager.IsSetupFinished = false;
        Refused("WeatherRegistry isn't ready");
    }
}
