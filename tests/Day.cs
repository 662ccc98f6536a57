using System;
using System.IO;
using LowGravity;
using UnityEngine;
using WeatherRegistry;
using Xunit;

// The parts share static state, as they do in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/*
 * Each test starts on a new stand-in moon, the plug-in loaded once as BepInEx loads it, the settings at their
 * defaults and the ship in orbit.
 */
public abstract class Day
{
    protected readonly Moon Moon;

    protected Day()
    {
        Moon = Moon.Build();
        Plugin.GravityScale.Value = 0.25f;
        Plugin.JumpForce.Value = 13f;
        Plugin.FallDamage.Value = FallDamageMode.VanillaHeights;
        Plugin.ItemFallSpeed.Value = 0.5f;
        Plugin.CruiserNormalGravity.Value = Plugin.ItemDrift.Value = Plugin.EnemyFloatyGait.Value = Plugin.EnemyDrift.Value = true;
        Plugin.EveryDay.Value = false;
        WeatherManager.IsSetupFinished = true;
        UnityEngine.Random.InitState(7);
        Engine.Frame();
    }

    // Low Gravity set on the moon through the menu, as the host does it in orbit, then landed.
    protected void LandOnLowGravity()
    {
        Assert.StartsWith("made today", Moon.Press("Low Gravity today on this moon"));
        Moon.Land();
        Engine.Frame();
    }

    protected static string Logged(Action act)
    {
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { act(); }
        finally { Console.SetOut(was); }
        return log.ToString();
    }
}
