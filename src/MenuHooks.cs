/*
 * Adds a Low Gravity tab to the mod menu and drives how enemies move on a Low Gravity day.
 * MenuHooks.Register creates buttons that set today's weather on the routed moon or on every moon
 * through Set, each paired with Blocked, plus a toggle for the EveryDay config. Monsters keeps a
 * State per spawned enemy while Gravity is active: Apply slows its animator, bobs its model and,
 * on the server, eases its NavMeshAgent, recording each value it changed. Undo takes the bob back
 * out, and Clear restores the animator and agent values and forgets every enemy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ModMenu;
using UnityEngine;

namespace LowGravity;

internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    private const string Tab = "Low Gravity";

    /// <summary>
    /// NoInlining keeps this body, and the ModMenu types it names, from being folded into a caller,
    /// so they are resolved only when Register itself runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // Each button returns Set's message, or null when nothing was set, and hands Blocked to
        // the menu as the function that gives a reason the effect must not be offered.
        MenuApi.Button(Tab, "Low Gravity today on this moon", () =>
        {
            return Set(all: false, on: true);
        }, true, true, Blocked, "the moon the ship is routed to; then land");

        MenuApi.Button(Tab, "Low Gravity today on every moon", () =>
        {
            return Set(all: true, on: true);
        }, true, true, Blocked, "every moon with weather, not the Company");

        MenuApi.Button(Tab, "Clear weather on this moon", () =>
        {
            return Set(all: false, on: false);
        }, true, true, Blocked, "back to a clear day on the routed moon");

        MenuApi.Toggle(Tab, "Every day (testing)", () => Plugin.EveryDay.Value, (on) =>
        {
            Plugin.EveryDay.Value = on;
            // The config is written first; turning it on also applies it at once when Blocked
            // allows, and the EveryDay postfix reapplies it at each later weather roll. Turning it
            // off leaves today's weather as it is.
            if (on && Blocked() == null) Set(all: true, on: true);
            if (!on) return "Low Gravity back to its normal chance (from tomorrow)";
            return "Low Gravity on every moon, every day";
        }, true, true, null, "[Testing] EveryDay: every moon gets Low Gravity each day until you switch it off");
    }

    /// <summary>A non-null reason when the menu must not offer the effect.</summary>
    private static string Blocked()
    {
        var so = StartOfRound.Instance;
        if (so == null || so.localPlayerController == null) return "not in a game";
        // Allowed only while sitting in orbit, not while routing to a moon.
        if (!so.inShipPhase || so.travellingToNewLevel) return "in orbit only";
        if (!WeatherHook.TryGetType(out _)) return "WeatherRegistry isn't ready";
        return null;
    }

    /// <summary>Sets today's weather on the routed moon or on every moon with weather.
    /// Returns null when there is nothing to set.</summary>
    private static string Set(bool all, bool on)
    {
        var so = StartOfRound.Instance;
        // Returns null before so is touched when WeatherHook.TryGetType gives no weather type.
        if (!WeatherHook.TryGetType(out var type)) return null;
        var chosen = on ? type : LevelWeatherType.None;
        var map = new Dictionary<SelectableLevel, LevelWeatherType>();
        // Only moons with a day cycle get an entry, the same rule EveryDay uses; a routed moon
        // without one yields an empty map and a null result.
        if (all) { foreach (var l in so.levels) if (l != null && l.planetHasTime) map[l] = chosen; }
        else if (so.currentLevel != null && so.currentLevel.planetHasTime) map[so.currentLevel] = chosen;
        if (map.Count == 0) return null;
        // Today's weather table is written first, then ChangeWeather is called for each moon in
        // the map.
        WeatherRegistry.WeatherManager.CurrentWeathers.SetWeathers(map);
        foreach (var pair in map)
        {
            WeatherRegistry.WeatherController.ChangeWeather(pair.Key, pair.Value);
        }
        // With 9 moons that have a day cycle, this reads "all 9 moons".
        var where = all ? $"all {map.Count} moons" : so.currentLevel.PlanetName;
        return !on ? $"cleared the weather on {where}" : $"made today a Low Gravity day on {where}";
    }
}

/*
 * Floaty, lighter-footed monsters while you're on a Low Gravity day.
 *   - a slower animator speed for their gait,
 *   - a small up-down bob of the model while they move,
 *   - NavMeshAgent acceleration and turning eased, so they glide up to and off their speed.
 */
internal static class Monsters
{
    // Enemies whose model is left without the bob.
    private static readonly HashSet<string> NoBob = new()
    {
        "RedLocustBees", "DocileLocustBees", "ButlerBeesEnemyAI",
        "DoublewingAI", "FlowerSnakeEnemy", "CentipedeAI", "SandWormAI", "DressGirlAI",
        "RadMechAI", "BlobAI", "SandSpiderAI", "LassoManAI",
    };

    /// <summary>
    /// Per-enemy record. A -1 in a LastSet field means nothing has been set yet, and each Base
    /// field holds the value from before this code changed it, so Clear can put it back.
    /// </summary>
    private class State
    {
        /// <summary>
        /// Set only for base-game enemies whose animator sits on a child transform and whose type
        /// is not in NoBob, so the bob moves the model and not the enemy root.
        /// </summary>
        public Transform Model;
        /// <summary>
        /// Bob added to Model.localPosition this frame, or zero when none was added.
        /// </summary>
        public Vector3 Offset;
        public Vector3 LastPos;
        public float Speed;
        /// <summary>
        /// A per-enemy starting point in the bob cycle, from 0 up to 96/97.
        /// </summary>
        public float Phase;
        public float BaseAnimSpeed = 1f;
        public float LastSetAnim = -1f;
        public float BaseAccel = -1f;
        public float LastSetAccel = -1f;
        public float BaseAngular = -1f;
        public float LastSetAngular = -1f;
    }

    /// <summary>
    /// Shared by Apply, Undo, Clear and the two counters, keyed by the enemy component.
    /// </summary>
    private static readonly Dictionary<EnemyAI, State> States = new();
    /// <summary>
    /// Animator speed multiplier for the gait; BobHeight is the full bob in units and BobHz the
    /// rises per second.
    /// </summary>
    private const float GaitSpeed = 0.75f;
    private const float BobHeight = 0.25f;
    private const float BobHz = 1.1f;

    // Takes back the bob offset that was added to each model's local position.
    internal static void Undo()
    {
        // Apply adds the bob on top of localPosition without removing the previous frame's, so
        // Undo has to run between two Apply calls or the offsets pile up.
        foreach (var kv in States)
        {
            var s = kv.Value;
            if (s.Model != null && s.Offset != Vector3.zero) s.Model.localPosition -= s.Offset;
            s.Offset = Vector3.zero;
        }
    }

    internal static void Apply()
    {
        var rm = RoundManager.Instance;
        // With the day off, no RoundManager, or both options off, everything changed is restored
        // at once.
        var clear = !Gravity.Active || rm == null || (!Plugin.EnemyFloatyGait.Value && !Plugin.EnemyDrift.Value);
        if (clear) { Clear(); return; }

        var isServer = Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.IsServer;
        // The floor on dt keeps the speed division finite.
        var dt = Mathf.Max(Time.deltaTime, 0.0001f);

        foreach (var enemy in rm.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead) continue;

            if (!States.TryGetValue(enemy, out var s))
            {
                // Phase comes from the network id: id 200 gives 6/97, about 0.062.
                s = new State { LastPos = enemy.transform.position, Phase = (enemy.NetworkObjectId % 97UL) / 97f };
                var anim = enemy.creatureAnimator;
                var vanilla = enemy.GetType().Assembly == typeof(EnemyAI).Assembly;
                if (anim != null && anim.transform != enemy.transform && vanilla && !NoBob.Contains(enemy.GetType().Name))
                    s.Model = anim.transform;
                States[enemy] = s;
            }

            // How fast has it actually been moving? Measure where it is, not what it wants.
            var pos = enemy.transform.position;
            var delta = pos - s.LastPos;
            delta.y = 0f;
            s.LastPos = pos;
            // Horizontal speed of the root, which the bob on the child model never moves, capped
            // at 20 and smoothed: at 60 frames a second each frame covers about 9.5% of the gap to
            // the new reading.
            s.Speed = Mathf.Lerp(s.Speed, Mathf.Min(delta.magnitude / dt, 20f), 1f - Mathf.Exp(-dt * 6f));

            if (Plugin.EnemyFloatyGait.Value && enemy.creatureAnimator != null)
            {
                var anim = enemy.creatureAnimator;
                // If the animator speed no longer equals the last value set, the game changed it,
                // so it becomes the new base; this keeps 0.75 from compounding every frame: base 1
                // stays at 0.75, and a new game value of 2 gives 1.5.
                if (s.LastSetAnim < 0f || !Mathf.Approximately(anim.speed, s.LastSetAnim))
                    s.BaseAnimSpeed = anim.speed;
                s.LastSetAnim = s.BaseAnimSpeed * GaitSpeed;
                anim.speed = s.LastSetAnim;
            }

            if (Plugin.EnemyFloatyGait.Value && s.Model != null && s.Speed > 0.3f)
            {
                // The amplitude ramps from 0 at speed 0.3 to the full 0.25 at speed 2.3 and above.
                var amp = BobHeight * Mathf.Clamp01((s.Speed - 0.3f) / 2f);
                // |sin(πx)| repeats once per unit of x, giving 1.1 rises per second, always upward
                // from the rest position.
                var offset = Mathf.Abs(Mathf.Sin((Time.time * BobHz + s.Phase) * Mathf.PI)) * amp;
                var parent = s.Model.parent;
                // The world-up offset is turned into the parent's local space before being added
                // to localPosition.
                var step = parent != null ? parent.InverseTransformVector(Vector3.up * offset) : Vector3.up * offset;
                s.Model.localPosition += step;
                s.Offset = step;
            }

            // Server only: slower acceleration and turning, so they glide.
            if (isServer && Plugin.EnemyDrift.Value && enemy.agent != null)
            {
                var agent = enemy.agent;
                // Same base tracking as the animator: acceleration 10 becomes 4 and angular speed
                // 120 becomes 60.
                if (s.LastSetAccel < 0f || !Mathf.Approximately(agent.acceleration, s.LastSetAccel))
                    s.BaseAccel = agent.acceleration;
                if (s.LastSetAngular < 0f || !Mathf.Approximately(agent.angularSpeed, s.LastSetAngular))
                    s.BaseAngular = agent.angularSpeed;
                s.LastSetAccel = s.BaseAccel * 0.4f;
                agent.acceleration = s.LastSetAccel;
                s.LastSetAngular = s.BaseAngular * 0.5f;
                agent.angularSpeed = s.LastSetAngular;
            }
        }
    }

    internal static void Clear()
    {
        if (States.Count == 0) return;
        Undo();
        foreach (var kv in States)
        {
            var enemy = kv.Key;
            var s = kv.Value;
            if (enemy == null) continue;
            // Only values still equal to what was last set are put back, so a value the game has
            // changed since then is kept.
            if (enemy.creatureAnimator != null && s.LastSetAnim >= 0f &&
                Mathf.Approximately(enemy.creatureAnimator.speed, s.LastSetAnim))
                enemy.creatureAnimator.speed = s.BaseAnimSpeed;
            if (enemy.agent != null && s.LastSetAccel >= 0f && Mathf.Approximately(enemy.agent.acceleration, s.LastSetAccel))
                enemy.agent.acceleration = s.BaseAccel;
            if (enemy.agent != null && s.LastSetAngular >= 0f && Mathf.Approximately(enemy.agent.angularSpeed, s.LastSetAngular))
                enemy.agent.angularSpeed = s.BaseAngular;
        }
        States.Clear();
    }

    internal static int Bobbing
    {
        get
        {
            var n = 0;
            // Counts enemies carrying a bob offset right now.
            foreach (var s in States.Values) if (s.Offset != Vector3.zero) n++;
            return n;
        }
    }
    internal static int Tracked => States.Count;
}
