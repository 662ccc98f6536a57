/*
 * Checks that loading registers the Low Gravity weather and patches PlayerControllerB.Update under
 * the plugin's Harmony ID. It also checks that exactly four items are added to the Low Gravity
 * menu tab, in the given order.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ModMenu;
using WeatherRegistry;
using Xunit;

public class StartTests : Day
{
    [Fact]
    public void Loading_registers_the_weather_patches_the_game_and_adds_the_menu_tab()
    {
        Assert.Contains(WeatherManager.RegisteredWeathers, w => w.Name == "Low Gravity");
        var update = typeof(PlayerControllerB).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        // The owner ID tells this plugin's patch apart from any other patches on Update.
        Assert.Contains("SelriTix.LowGravity", Harmony.GetPatchInfo(update).Owners);
        Assert.Equal(new[]
        {
            "Low Gravity today on this moon", "Low Gravity today on every moon", "Clear weather on this moon", "Every day (testing)",
        }, MenuApi.Items.Where(i => i.Tab == "Low Gravity").Select(i => i.Name));
    }
}
