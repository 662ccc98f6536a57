using HarmonyLib;
using UnityEngine;

namespace LowGravity;

/*
 * Low Gravity: on a day this moon has Low Gravity weather, the world falls slower.
 *
 *  - Physics.gravity is scaled down, which bends every rigidbody;
 *  - the local player's fall speed builds up more slowly while off the ground;
 *  - the local player's jump force is set from the config and restored afterwards.
 */
internal static class Gravity
{
    /// <summary>
    /// This is the per-second rate the player's fall speed is built up by below.
    /// </summary>
    internal const float VanillaGravity = 38f;

    private static Vector3 _savedPhysicsGravity;
    private static bool _physicsSet;

    private static GameNetcodeStuff.PlayerControllerB _jumpPlayer;
    private static float _savedJump;

    internal static bool Active { get; private set; }

    /// <summary>
    /// The scale is held between 0.1 and 1, and is always 1 when the day is not active.
    /// </summary>
    internal static float Scale =>
        Active ? Mathf.Clamp(Plugin.GravityScale.Value, 0.1f, 1f) : 1f;

    internal static void Tick()
    {
        var today = WeatherHook.TodayHere();
        // Begin and End run only on a change of state. A second Begin would save the already
        // scaled gravity and scale it again.
        if (today != Active)
        {
            if (today) Begin();
            else End();
        }

        // This runs every tick so a changed config value or a new local player is picked up.
        if (Active) KeepJump();
    }

    private static void Begin()
    {
        Active = true;
        _savedPhysicsGravity = Physics.gravity;
        Physics.gravity = _savedPhysicsGravity * Scale;
        _physicsSet = true;
        KeepJump();
        Plugin.Log.LogInfo(
            $"Low Gravity day: gravity x{Scale:F2}, jump {Plugin.JumpForce.Value:F1}, " +
            $"scrap falls x{Plugin.ItemFallSpeed.Value:F2}.");
    }

    internal static void End()
    {
        Active = false;
        if (_physicsSet)
        {
            Physics.gravity = _savedPhysicsGravity;
            _physicsSet = false;
        }

        RestoreJump();
        Plugin.Log.LogInfo("Low Gravity: back to normal gravity.");
    }

    private static void KeepJump()
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // When the local player changes, the previous one gets its own saved jump back before a
        // new value is saved.
        if (p != _jumpPlayer) RestoreJump();
        if (p == null) return;
        // The value is saved only on the first take, so the overwritten config value is never
        // saved as the original.
        if (_jumpPlayer == null)
        {
            _jumpPlayer = p;
            _savedJump = p.jumpForce;
        }

        p.jumpForce = Plugin.JumpForce.Value;
    }

    private static void RestoreJump()
    {
        if (_jumpPlayer != null) _jumpPlayer.jumpForce = _savedJump;
        _jumpPlayer = null;
    }

    internal static bool IsLocal(GameNetcodeStuff.PlayerControllerB p) =>
        p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
}

/*
 * The player side: while airborne the fall speed builds up more slowly, and on landing the fall values are judged
 * according to the fall damage setting.
 */
[HarmonyPatch]
internal static class PlayerPatches
{
    private static float _savedFall;
    private static float _savedUncapped;
    private static bool _scaled;

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void AfterUpdate(GameNetcodeStuff.PlayerControllerB __instance)
    {
        if (!Gravity.Active || !Gravity.IsLocal(__instance) || __instance.thisController == null) return;
        var p = __instance;
        if (p.thisController.isGrounded || p.jetpackControls || p.isClimbingLadder ||
            p.isUnderwater || p.isPlayerDead) return;
        if (p.inSpecialInteractAnimation && !p.inShockingMinigame) return;

        // Part of the normal rate is added back against the fall. At Scale 0.25 the share is 0.75,
        // so 28.5 per second is added. During a shockwave flight the share is multiplied by s.
        var share = ShockwaveLink.InFlight(out var s) ? s * (1f - Gravity.Scale) : 1f - Gravity.Scale;
        var add = Gravity.VanillaGravity * share * Time.deltaTime;
        // The result is capped at jumpForce.
        p.fallValue = Mathf.Min(p.fallValue + add, p.jumpForce);
        if (Mathf.Abs(p.externalForceAutoFade.y) - Mathf.Abs(p.fallValue) < 5f) p.fallValueUncapped += add;

        // This uses the same 1/sqrt(Scale) judging as on landing. At Scale 0.25 an uncapped value
        // of −17.5 already marks fall damage.
        if (Plugin.FallDamage.Value == FallDamageMode.VanillaHeights &&
            p.fallValueUncapped / Mathf.Sqrt(Gravity.Scale) < -35f) p.takingFallDamage = true;
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "PlayerHitGroundEffects")]
    [HarmonyPrefix]
    private static void BeforeHitGround(GameNetcodeStuff.PlayerControllerB __instance)
    {
        // The flag is reset first so a stale flag never makes the postfix restore old values.
        _scaled = false;

        if (!Gravity.Active || !Gravity.IsLocal(__instance)) return;
        switch (Plugin.FallDamage.Value)
        {
            case FallDamageMode.Off:
                __instance.takingFallDamage = false;
                return;
            case FallDamageMode.VanillaHeights:
                // Judge the landing by the height fallen, as it would be at normal gravity.
                var factor = 1f / Mathf.Sqrt(Gravity.Scale);
                _savedFall = __instance.fallValue;
                _savedUncapped = __instance.fallValueUncapped;
                __instance.fallValue *= factor;
                __instance.fallValueUncapped *= factor;
                _scaled = true;
                return;
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "PlayerHitGroundEffects")]
    [HarmonyPostfix]
    private static void AfterHitGround(GameNetcodeStuff.PlayerControllerB __instance)
    {
        // The real fall values are put back so the scaled ones last only for the landing.
        if (!_scaled) return;
        __instance.fallValue = _savedFall;
        __instance.fallValueUncapped = _savedUncapped;
        _scaled = false;
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), nameof(GameNetcodeStuff.PlayerControllerB.DamagePlayer))]
    [HarmonyPrefix]
    private static bool BeforeDamage(GameNetcodeStuff.PlayerControllerB __instance,
        CauseOfDeath causeOfDeath, bool fallDamage)
    {
        if (!Gravity.Active || Plugin.FallDamage.Value != FallDamageMode.Off || !Gravity.IsLocal(__instance))
            return true;

        // Fall damage, and the kill that fall damage exists to do. Everything else still goes through.
        return !fallDamage && causeOfDeath != CauseOfDeath.Gravity;
    }
}

[HarmonyPatch]
internal static class WorldPatches
{
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallWithCurve))]
    [HarmonyPostfix]
    private static void AfterFall(GrabbableObject __instance)
    {
        if (!Gravity.Active || __instance == null) return;
        var speed = Mathf.Clamp(Plugin.ItemFallSpeed.Value, 0.1f, 1f);
        if (speed >= 0.999f) return;
        // The amount taken back is dt·6/height·(1−speed). A height of 3, dt 0.02 and speed 0.5
        // take back 0.02.
        var height = __instance.startFallingPosition.y - __instance.targetFloorPosition.y;
        // Near-zero heights are skipped to avoid dividing by them.
        if (Mathf.Abs(height) < 0.001f) return;

        // Take back part of this frame's progress so scrap falls slower.
        __instance.fallTime -= Mathf.Abs(Time.deltaTime * 6f / height) * (1f - speed);
    }

    [HarmonyPatch(typeof(VehicleController), "FixedUpdate")]
    [HarmonyPostfix]
    private static void AfterVehicleFixed(VehicleController __instance)
    {
        if (!Gravity.Active || !Plugin.CruiserNormalGravity.Value) return;
        var rb = __instance.mainRigidbody;
        // Kinematic bodies and bodies without gravity are not affected by Physics.gravity, so
        // nothing is added for them.
        if (rb == null || rb.isKinematic || !rb.useGravity) return;

        // Physics.gravity here is already g·scale. At 0.25, g·0.25·3 = 0.75 g is added, giving 1 g
        // in all.
        var scale = Gravity.Scale;
        if (scale >= 0.999f) return;
        // Add back what the lowered Physics.gravity takes away, so the vehicle keeps its normal weight.
        rb.AddForce(Physics.gravity * ((1f - scale) / scale), ForceMode.Acceleration);
    }
}
