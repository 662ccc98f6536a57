using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LowGravity;

/*
 * The start: BepInEx loads this. It binds the settings, registers the Low Gravity weather, patches the game, adds the
 * ModMenu tab when ModMenu is there, and ticks the parts every frame.
 */
[BepInPlugin(Guid, "Low Gravity", "1.0.0")]
[BepInDependency("mrov.WeatherRegistry")]
[BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Drift.Msg starts with this, the name BepInEx and other plug-ins know this one by.
    /// </summary>
    internal const string Guid = "SelriTix.LowGravity";

    internal static ManualLogSource Log;
    internal static ConfigEntry<float> GravityScale, JumpForce, ItemFallSpeed, ItemDriftInterval;
    internal static ConfigEntry<FallDamageMode> FallDamage;
    internal static ConfigEntry<bool> CruiserNormalGravity, ItemDrift, EnemyFloatyGait, EnemyDrift, EveryDay;

    private void Awake()
    {
        Log = Logger;
        GravityScale = Config.Bind("Gravity", "GravityScale", 0.25f, "Share of normal gravity on a Low Gravity day (0.1 to 1).");
        JumpForce = Config.Bind("Gravity", "JumpForce", 13f, "The local player's jump force on a Low Gravity day; the game's own is 13.");
        FallDamage = Config.Bind("Gravity", "FallDamage", FallDamageMode.VanillaHeights,
            "Off: no fall damage. VanillaHeights: a fall hurts as from the same height at normal gravity.");
        ItemFallSpeed = Config.Bind("World", "ItemFallSpeed", 0.5f, "Share of the normal speed that dropped scrap falls at (0.1 to 1).");
        CruiserNormalGravity = Config.Bind("World", "CruiserNormalGravity", true, "The cruiser keeps its normal weight.");
        ItemDrift = Config.Bind("World", "ItemDrift", true, "The host now and then floats a loose light item a short way.");
        ItemDriftInterval = Config.Bind("World", "ItemDriftInterval", 10f, "Seconds between drifts, on average (at least 3).");
        EnemyFloatyGait = Config.Bind("Monsters", "EnemyFloatyGait", true, "Monsters animate slower and bob as they move.");
        EnemyDrift = Config.Bind("Monsters", "EnemyDrift", true, "Monsters speed up and turn slower (host).");
        EveryDay = Config.Bind("Testing", "EveryDay", false, "Every moon with a day cycle gets Low Gravity each day (host).");

        WeatherHook.Register();
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        // Register is only reached with ModMenu loaded, so its types are never looked up without it.
        if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();
        Log.LogInfo("Low Gravity loaded.");
    }

    // Plug-ins are loaded before the game's objects, so this runs first in each frame, before the game moves anything.
    private void Update()
    {
        Monsters.Undo();
        Gravity.Tick();
        Drift.EnsureRegistered();
        Drift.HostTick();
        Drift.Tick();
        if (!Gravity.Active) Drift.Reset();
    }

    // After the game's moves, so the bob is put on the model where its enemy now stands, and taken off next frame.
    private void LateUpdate() => Monsters.Apply();
}

/*
 * How fall damage is judged on a Low Gravity day.
 */
internal enum FallDamageMode
{
    Off,
    VanillaHeights,
}
