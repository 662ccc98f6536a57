using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LowGravity;

static class Gravity
{
    internal const float VanillaGravity = 38f;   // the game's player fall acceleration

    internal static bool Active { get; private set; }
    /// <summary>
    /// Clamped to 0.1 to 1, and exactly 1 when inactive, so every multiplier using it becomes
    /// neutral.
    /// </summary>
    internal static float Scale => Active ? Mathf.Clamp(Plugin.GravityScale.Value, 0.1f, 1f) : 1f;

    static Vector3 _savedPhysicsGravity;
    static bool _physicsSet;
    static PlayerControllerB _jumpPlayer;
    static float _savedJump;

    internal static void Tick()
    {
        bool want = WeatherHook.TodayHere();
        if (want != Active)
        {
            if (want) Begin(); else End();
        }
        if (Active) KeepJump();
    }

    static void Begin()
    {
        Active = true;
        // Begin runs only on the switch to Active, so the scaling is never applied twice and End
        // restores the exact saved value.
        _savedPhysicsGravity = Physics.gravity;
        Physics.gravity = _savedPhysicsGravity * Scale;
        _physicsSet = true;
        KeepJump();
        Plugin.Log.LogInfo($"Low Gravity day: gravity x{Scale:F2}, jump {Plugin.JumpForce.Value:F1}, scrap falls x{Plugin.ItemFallSpeed.Value:F2}.");
    }

    internal static void End()
    {
        Active = false;
        if (_physicsSet) { Physics.gravity = _savedPhysicsGravity; _physicsSet = false; }
        RestoreJump();
        Plugin.Log.LogInfo("Low Gravity: back to normal gravity.");
    }

    // The local player's jumpForce is set every tick while Active; the saved value
    // is restored when the day ends or the local player object changes.
    static void KeepJump()
    {
        var gnm = GameNetworkManager.Instance;
        var p = gnm != null ? gnm.localPlayerController : null;
        // When the local player object changes, the old one gets its jump back before the new one
        // is saved.
        if (p != _jumpPlayer) RestoreJump();
        if (p == null) return;
        // Saved once per player, so later ticks never save the mod's own jump value as the
        // original.
        if (_jumpPlayer == null) { _jumpPlayer = p; _savedJump = p.jumpForce; }
        p.jumpForce = Plugin.JumpForce.Value;
    }

    static void RestoreJump()
    {
        if (_jumpPlayer != null) _jumpPlayer.jumpForce = _savedJump;
        _jumpPlayer = null;
    }

    internal static bool IsLocal(PlayerControllerB p)
        => p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
}

// Patched for all days; everything does nothing while Active is false.
[HarmonyPatch]
static class PlayerPatches
{
    static float _savedFall, _savedUncapped;
    static bool _scaled;

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    static void AfterUpdate(PlayerControllerB __instance)
    {
        if (!Gravity.Active || !Gravity.IsLocal(__instance) || __instance.thisController == null)
            return;
        var p = __instance;
        if (p.thisController.isGrounded || p.jetpackControls || p.isClimbingLadder || p.isUnderwater || p.isPlayerDead)
            return;
        if (p.inSpecialInteractAnimation && !p.inShockingMinigame)
            return;
        // Give back part of the game's own fall acceleration, so the local player
        // falls at the scaled gravity.
        float fly;
        float power = 0f;
        // During a shockwave flight the give-back is scaled by its power.
        if (ShockwaveLink.InFlight(out power)) fly = power * (1f - Gravity.Scale);
        else fly = 1f - Gravity.Scale;
        // At scale 0.5 this adds back 38 * 0.5 = 19 units per second.
        float extra = Gravity.VanillaGravity * fly * Time.deltaTime;
        // Capped at jumpForce so the added speed never exceeds the jump speed.
        p.fallValue = Mathf.Min(p.fallValue + extra, p.jumpForce);
        if (Mathf.Abs(p.externalForceAutoFade.y) - Mathf.Abs(p.fallValue) < 5f)
            p.fallValueUncapped += extra;
        if (Plugin.FallDamage.Value == FallDamageMode.VanillaHeights
            && p.fallValueUncapped / Mathf.Sqrt(Gravity.Scale) < -35f)   // fall speed as under normal gravity
            p.takingFallDamage = true;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
    [HarmonyPrefix]
    static void BeforeHitGround(PlayerControllerB __instance)
    {
        // Reset on every call so the postfix restores only values this prefix actually scaled.
        _scaled = false;
        if (!Gravity.Active || !Gravity.IsLocal(__instance)) return;
        switch (Plugin.FallDamage.Value)
        {
            case FallDamageMode.Off:
                __instance.takingFallDamage = false;
                break;
            case FallDamageMode.VanillaHeights:
            {
                // Present the post-fall velocity at the scale it would have reached
                // under normal gravity.
                float s = 1f / Mathf.Sqrt(Gravity.Scale);
                _savedFall = __instance.fallValue;
                _savedUncapped = __instance.fallValueUncapped;
                __instance.fallValue *= s;
                __instance.fallValueUncapped *= s;
                _scaled = true;
                break;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerHitGroundEffects")]
    [HarmonyPostfix]
    static void AfterHitGround(PlayerControllerB __instance)
    {
        if (!_scaled) return;
        __instance.fallValue = _savedFall;
        __instance.fallValueUncapped = _savedUncapped;
        _scaled = false;
    }

    // With fall damage Off, the local player takes no fall damage at all.
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    static bool BeforeDamage(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool fallDamage)
    {
        if (!Gravity.Active || Plugin.FallDamage.Value != FallDamageMode.Off || !Gravity.IsLocal(__instance))
            return true;
        // Returning false skips the original, dropping fall and gravity damage only.
        return !fallDamage && !(causeOfDeath == CauseOfDeath.Gravity);
    }
}

[HarmonyPatch]
static class WorldPatches
{
    // Slows the game's curved item fall by winding fallTime back a little each frame.
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallWithCurve))]
    [HarmonyPostfix]
    static void AfterFall(GrabbableObject __instance)
    {
        if (!Gravity.Active || __instance == null) return;
        float s = Mathf.Clamp(Plugin.ItemFallSpeed.Value, 0.1f, 1f);
        if (s >= 0.999f) return;   // full speed: nothing to do
        // Skip at zero height, which would divide by zero.
        float span = __instance.startFallingPosition.y - __instance.targetFloorPosition.y;
        if (Mathf.Abs(span) < 0.001f) return;
        // Example: span 2, 60 fps, speed 0.5 winds back (1/60 * 6 / 2) * 0.5 = 0.025 per frame.
        __instance.fallTime -= Mathf.Abs(Time.deltaTime * 6f / span) * (1f - s);
    }

    // Optionally keeps the cruiser at normal gravity: add back what the scaled
    // gravity takes away.
    [HarmonyPatch(typeof(VehicleController), "FixedUpdate")]
    [HarmonyPostfix]
    static void AfterVehicleFixed(VehicleController __instance)
    {
        if (!Gravity.Active || !Plugin.CruiserNormalGravity.Value) return;
        var body = __instance.mainRigidbody;
        if (body == null || body.isKinematic || !body.useGravity) return;
        float s = Gravity.Scale;
        if (s >= 0.999f) return;
        // Adding (1 - s) / s times the scaled gravity restores full gravity: s * g * (1 + (1 - s)
        // / s) = g.
        body.AddForce(Physics.gravity * ((1f - s) / s), ForceMode.Acceleration);
    }
}
