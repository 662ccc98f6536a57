/*
 * Each test starts a low-gravity day through the Day base, runs frames with Engine, and reads back
 * Physics.gravity, the local player's jump and fall values, health, a dropped item's fall time and
 * the cruiser's rigidbody. A one-second fall from rest ends at -38 at normal gravity, so the
 * expected numbers follow from it: -9.5 at the quarter gravity the tests expect by default, and
 * points in between where part of the gravity is given back. Settings are changed on Plugin before
 * landing, because the day reads them as it starts.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LowGravity;
using Shockwave;
using UnityEngine;
using Xunit;

public class DayTests : Day
{
    private PlayerControllerB Player => Moon.Player;

    // Some seconds in the air from a standstill; the fall speed they end with.
    private static float FallFor(PlayerControllerB p, float seconds = 1f)
    {
        // Both fall values are zeroed and the controller made airborne, so the result is only what
        // the given seconds add, for example -38 after one second on a normal day.
        p.fallValue = p.fallValueUncapped = 0f;
        p.thisController.isGrounded = false;
        Engine.Run(seconds);
        return p.fallValue;
    }

    // Frames a metre's fall of a newly dropped item takes.
    private static int FallFrames()
    {
        // The item is destroyed once it lands, so each call times a fresh drop from the same spot.
        var item = Moon.Drop(new Vector3(-20f, 0.2f, 20f), 99);
        var frames = 0;
        for (; !item.reachedFloorTarget; frames++) Engine.Frame();
        Object.Destroy(item.gameObject);
        return frames;
    }

    [Fact]
    public void A_low_gravity_day_scales_gravity_sets_the_jump_and_puts_both_back_once()
    {
        // The starting gravity is kept so the quarter and the restore are checked against it, not
        // against a fixed number.
        var gravity = Physics.gravity;
        Player.jumpForce = 11f;
        Plugin.JumpForce.Value = 20f;

        // The log shows the configured 20, not the player's own 11, so the setting is what the day
        // applies.
        Assert.Contains("gravity x0.25, jump 20.0", Logged(LandOnLowGravity));
        Assert.Equal(gravity.y * 0.25f, Physics.gravity.y);
        Assert.Equal(20f, Player.jumpForce);

        // Half a second after take-off is 30 frames, so a single match shows that the restore runs
        // once and not on every frame.
        var log = Logged(() => { Moon.TakeOff(); Engine.Run(0.5f); });
        Assert.Equal(gravity.y, Physics.gravity.y);
        Assert.Equal(11f, Player.jumpForce);
        Assert.Single(Regex.Matches(log, "back to normal gravity"));
    }

    [Fact]
    public void Gravity_scale_is_held_between_a_tenth_and_one()
    {
        var gravity = Physics.gravity.y;
        // A scale of 5 is held to 1, so gravity does not change. Later 0.01 is held to 0.1, which
        // turns -9.81 into -0.981.
        Plugin.GravityScale.Value = 5f;
        LandOnLowGravity();
        Assert.Equal(gravity, Physics.gravity.y);

        Moon.TakeOff();
        // One frame after take-off lets the plug-in see the day end before the second landing.
        Engine.Frame();
        Plugin.GravityScale.Value = 0.01f;
        LandOnLowGravity();
        // The check allows a float error in the fifth digit from the multiplication.
        Assert.Equal(gravity * 0.1f, Physics.gravity.y, 5);
    }

    [Fact]
    public void In_orbit_with_the_weather_set_nothing_changes_yet_and_a_cleared_weather_ends_the_day()
    {
        var gravity = Physics.gravity.y;
        // The weather is set in orbit, but gravity stays as it is until the landing and the next
        // frame.
        Moon.Press("Low Gravity today on this moon");
        Engine.Frame();
        Assert.Equal(gravity, Physics.gravity.y);

        Moon.Land();
        Engine.Frame();
        Assert.NotEqual(gravity, Physics.gravity.y);
        // A weather cleared while on the moon ends the day on the next frame, without a take-off.
        Moon.Level.currentWeather = LevelWeatherType.None;
        Engine.Frame();
        Assert.Equal(gravity, Physics.gravity.y);
    }

    [Fact]
    public void A_new_local_player_takes_the_jump_and_the_old_one_gets_its_own_back()
    {
        Plugin.JumpForce.Value = 20f;
        LandOnLowGravity();
        var next = new GameObject("Next player").AddComponent<PlayerControllerB>();
        next.jumpForce = 9f;
        GameNetworkManager.Instance.localPlayerController = next;
        Engine.Frame();
        // 13 is the first player's own jump, given back as soon as another local player appears;
        // the new player takes the configured 20 and gets its own 9 back at take-off.
        Assert.Equal(13f, Player.jumpForce);
        Assert.Equal(20f, next.jumpForce);

        Moon.TakeOff();
        Engine.Frame();
        Assert.Equal(9f, next.jumpForce);
    }

    [Fact]
    public void An_airborne_local_player_falls_at_the_scaled_rate()
    {
        LandOnLowGravity();
        // -38 × 0.25 = -9.5: after one second the fall speed has built at the scaled rate.
        Assert.Equal(-38f * 0.25f, FallFor(Player), 2);
    }

    [Fact]
    public void A_grounded_player_another_player_and_a_normal_day_are_left_alone()
    {
        LandOnLowGravity();
        var other = new GameObject("Other player").AddComponent<PlayerControllerB>();
        // The other player needs a controller for FallFor to make airborne; it is not the local
        // player, so it falls the full -38 on a low-gravity day.
        other.thisController = other.gameObject.AddComponent<CharacterController>();
        Assert.Equal(-38f, FallFor(other), 2);
        // The local player stays grounded, so its -3 is left as it is through a second of frames.
        Player.fallValue = -3f;
        other.thisController.isGrounded = true;
        Engine.Run(1f);
        Assert.Equal(-3f, Player.fallValue);

        Moon.TakeOff();
        Assert.Equal(-38f, FallFor(Player), 2);
    }

    [Fact]
    public void Jetpack_ladder_water_death_and_special_animations_get_no_give_back_but_the_shock_minigame_does()
    {
        LandOnLowGravity();
        // Each state on its own stops the scaling, and the player falls the full -38; the flag is
        // cleared before the next state is tried.
        foreach (var set in new System.Action<bool>[]
                 {
                     on => Player.jetpackControls = on, on => Player.isClimbingLadder = on,
                     on => Player.isUnderwater = on, on => Player.inSpecialInteractAnimation = on,
                 })
        {
            set(true);
            Assert.Equal(-38f, FallFor(Player), 2);
            set(false);
        }
        // A dead player in the air keeps its -5 through a frame.
        Player.isPlayerDead = true;
        Player.thisController.isGrounded = false;
        Player.fallValue = -5f;
        Engine.Frame();
        Assert.Equal(-5f, Player.fallValue);
        Player.isPlayerDead = false;

        // The shock minigame wins over the special animation, and the fall goes back to the scaled
        // -9.5.
        Player.inSpecialInteractAnimation = Player.inShockingMinigame = true;
        Assert.Equal(-9.5f, FallFor(Player), 2);
    }

    [Fact]
    public void A_shockwave_flight_scales_the_give_back_by_its_power()
    {
        // Adding the Shockwave GUID to PluginInfos makes that plug-in count as loaded. The finally
        // block removes it again so that later tests do not see it.
        Chainloader.PluginInfos[ShockwaveLink.ShockwaveGuid] = new PluginInfo();
        ShockwaveApi.LocalPlayerInFlight = true;
        ShockwaveApi.FlightPower = 0.5f;
        try
        {
            LandOnLowGravity();
            // At power 0.5 half of the 0.75 give-back applies: -38 + 38 × 0.75 × 0.5 = -23.75,
            // between the full -38 and the scaled -9.5.
            Assert.Equal(-38f + 38f * 0.75f * 0.5f, FallFor(Player), 2);
        }
        finally
        {
            Chainloader.PluginInfos.Remove(ShockwaveLink.ShockwaveGuid);
            ShockwaveApi.LocalPlayerInFlight = false;
        }
    }

    [Fact]
    public void Fall_damage_off_skips_landings_and_gravity_deaths_but_not_other_damage()
    {
        Plugin.FallDamage.Value = FallDamageMode.Off;
        LandOnLowGravity();
        Player.thisController.isGrounded = false;
        // A -60 fall with takingFallDamage set is a landing that would hurt, yet health stays at
        // 100.
        Player.fallValue = Player.fallValueUncapped = -60f;
        Player.takingFallDamage = true;
        Engine.Frame();
        Player.thisController.isGrounded = true;
        Engine.Frame();
        Assert.Equal(100, Player.health);

        // A death from gravity is skipped, and bludgeoning still takes 30, leaving 70.
        Player.DamagePlayer(100, CauseOfDeath.Gravity);
        Assert.Equal(100, Player.health);
        Player.DamagePlayer(30, CauseOfDeath.Bludgeoning);
        Assert.Equal(70, Player.health);
    }

    [Fact]
    public void Vanilla_heights_judges_a_landing_as_at_normal_gravity_and_puts_the_fall_values_back()
    {
        LandOnLowGravity();
        // 2.5 s at a quarter gravity: -23.75, harmless as it is, but from a height that hurts at normal gravity.
        FallFor(Player, 2.5f);
        Assert.True(Player.takingFallDamage);
        // The values are read before landing so the check can show they are put back after the
        // landing is judged.
        var (fall, uncapped) = (Player.fallValue, Player.fallValueUncapped);
        Player.thisController.isGrounded = true;
        Engine.Frame();
        // Judged as at normal gravity, the landing takes health from 100 to 50.
        Assert.Equal(50, Player.health);
        Assert.Equal(fall, Player.fallValue);
        Assert.Equal(uncapped, Player.fallValueUncapped);
    }

    [Fact]
    public void Scrap_falls_slower_by_the_item_fall_speed()
    {
        var normal = FallFrames();
        LandOnLowGravity();
        // At a quarter gravity the drop takes about twice the frames, from 2n-2 to 2n; for example
        // 18 to 20 where a normal drop takes 10.
        Assert.InRange(FallFrames(), 2 * normal - 2, 2 * normal);
    }

    [Fact]
    public void The_cruiser_keeps_its_normal_weight()
    {
        LandOnLowGravity();
        var body = Moon.Cruiser.mainRigidbody;
        body.velocity = Vector3.zero;
        Engine.Run(1f);
        // Physics.gravity is a quarter, yet the cruiser's body still gains about -9.81 in a second
        // from rest.
        Assert.Equal(-9.81f, body.velocity.y, 1);
    }

    [Fact]
    public void The_cruiser_falls_as_all_else_with_the_setting_off_and_a_body_without_gravity_gets_nothing()
    {
        Plugin.CruiserNormalGravity.Value = false;
        LandOnLowGravity();
        var body = Moon.Cruiser.mainRigidbody;
        body.velocity = Vector3.zero;
        Engine.Run(1f);
        // With the setting off, the body gains only -9.81 × 0.25 = -2.45 in a second.
        Assert.Equal(-9.81f * 0.25f, body.velocity.y, 1);

        Plugin.CruiserNormalGravity.Value = true;
        body.useGravity = false;
        body.velocity = Vector3.zero;
        Engine.Run(1f);
        // A body without gravity gains nothing, even with the setting back on.
        Assert.Equal(0f, body.velocity.y);
    }
}
