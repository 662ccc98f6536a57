using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LowGravity;

// Floating enemies: slower animations, a visual bob on the model while walking
// (a model offset that never feeds into physics), and on the host a lower agent
// acceleration and turn speed so they drift into their moves.
internal static class Monsters
{
    const float GaitSpeed = 0.75f;
    const float BobHeight = 0.25f;
    const float BobHz = 1.1f;

    static readonly Dictionary<EnemyAI, State> States = new Dictionary<EnemyAI, State>();

    class State
    {
        public Transform Model;            // the model child that bobs, or null
        public Vector3 Offset;             // current bob offset
        public Vector3 LastPos;
        public float Speed;
        public float Phase;                // stable per-object offset
        public float BaseAnimSpeed = 1f;   // animator speed as we found it
        public float LastSetAnim = -1f;
        public float BaseAccel = -1f;      // agent acceleration as we found it
        public float LastSetAccel = -1f;
        public float BaseAngular = -1f;    // agent angularSpeed as we found it
        public float LastSetAngular = -1f;
    }

    // Enemies whose model gets no bob.
    static readonly HashSet<string> NoBob = new HashSet<string>
    {
        "RedLocustBees", "DocileLocustBees", "ButlerBeesEnemyAI", "DoublewingAI",
        "FlowerSnakeEnemy", "CentipedeAI", "SandWormAI", "DressGirlAI", "RadMechAI",
        "BlobAI", "SandSpiderAI", "LassoManAI",
    };

    internal static void Apply()
    {
        var rounds = RoundManager.Instance;
        if (!Gravity.Active || rounds == null || (!Plugin.EnemyFloatyGait.Value && !Plugin.EnemyDrift.Value)) { Clear(); return; }
        var net = NetworkManager.Singleton;
        bool server = net != null && net.IsServer;   // only the host writes agent.acceleration
        // Floored to avoid a division by zero in the speed estimate.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        foreach (var enemy in rounds.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if (!States.TryGetValue(enemy, out var st))
            {
                // Phase in [0, 1) from the network id, so enemies bob out of step and each keeps
                // the same phase.
                st = new State { LastPos = enemy.transform.position, Phase = (enemy.NetworkObjectId % 97ul) / 97f };
                var animator = enemy.creatureAnimator;
                bool vanillaEnemy = enemy.GetType().Assembly == typeof(EnemyAI).Assembly;   // only vanilla enemies bob
                // The model must be a child distinct from the root; otherwise the bob would move
                // the enemy itself.
                if (animator != null && animator.transform != enemy.transform && vanillaEnemy && !NoBob.Contains(enemy.GetType().Name))
                    st.Model = animator.transform;
                States[enemy] = st;
            }
            var pos = enemy.transform.position;
            var delta = pos - st.LastPos;
            delta.y = 0f;
            st.LastPos = pos;
            // Horizontal speed, capped at 20 and smoothed over roughly a sixth of a second.
            st.Speed = Mathf.Lerp(st.Speed, Mathf.Min(delta.magnitude / dt, 20f), 1f - Mathf.Exp(-dt * 6f));
            if (Plugin.EnemyFloatyGait.Value && enemy.creatureAnimator != null)
            {
                var anim = enemy.creatureAnimator;
                // If the speed no longer matches what was last set, something else changed it, so
                // that becomes the new base; this keeps the 0.75 from compounding each frame.
                if (st.LastSetAnim < 0f || !Mathf.Approximately(anim.speed, st.LastSetAnim)) st.BaseAnimSpeed = anim.speed;
                st.LastSetAnim = st.BaseAnimSpeed * GaitSpeed;
                anim.speed = st.LastSetAnim;
            }
            if (Plugin.EnemyFloatyGait.Value && st.Model != null && st.Speed > 0.3f)
            {
                // Amplitude ramps from 0 at speed 0.3 to the full 0.25 at speed 2.3.
                float amp = BobHeight * Mathf.Clamp01((st.Speed - 0.3f) / 2f);
                float y = Mathf.Abs(Mathf.Sin((Time.time * BobHz + st.Phase) * Mathf.PI)) * amp;
                var parent = st.Model.parent;
                var offset = parent != null ? parent.InverseTransformVector(Vector3.up * y) : Vector3.up * y;
                st.Model.localPosition += offset;
                st.Offset = offset;
            }
            if (server && Plugin.EnemyDrift.Value && enemy.agent != null)
            {
                var agent = enemy.agent;
                // Same rebasing rule as the animator speed, for acceleration and turn speed.
                if (st.LastSetAccel < 0f || !Mathf.Approximately(agent.acceleration, st.LastSetAccel)) st.BaseAccel = agent.acceleration;
                if (st.LastSetAngular < 0f || !Mathf.Approximately(agent.angularSpeed, st.LastSetAngular)) st.BaseAngular = agent.angularSpeed;
                // Low acceleration drifts toward the target: inertia stands in for gravity.
                st.LastSetAccel = st.BaseAccel * 0.4f;
                agent.acceleration = st.LastSetAccel;
                st.LastSetAngular = st.BaseAngular * 0.5f;
                agent.angularSpeed = st.LastSetAngular;
            }
        }
    }

    internal static void Clear()
    {
        if (States.Count == 0) return;
        // Remove the bob offsets, then restore only the values we know we set.
        Undo();
        foreach (var kv in States)
        {
            EnemyAI enemy = kv.Key;
            State st = kv.Value;
            if (enemy == null) continue;
            // Restored only while the value still equals what was last set, so changes made by
            // other code are kept.
            if (enemy.creatureAnimator != null && st.LastSetAnim >= 0f && Mathf.Approximately(enemy.creatureAnimator.speed, st.LastSetAnim))
                enemy.creatureAnimator.speed = st.BaseAnimSpeed;
            if (enemy.agent != null && st.LastSetAccel >= 0f && Mathf.Approximately(enemy.agent.acceleration, st.LastSetAccel))
                enemy.agent.acceleration = st.BaseAccel;
            if (enemy.agent != null && st.LastSetAngular >= 0f && Mathf.Approximately(enemy.agent.angularSpeed, st.LastSetAngular))
                enemy.agent.angularSpeed = st.BaseAngular;
        }
        States.Clear();
    }

    // Removes the current bob offsets from the models.
    internal static void Undo()
    {
        foreach (var kv in States)
        {
            State st = kv.Value;
            if (st.Model != null && st.Offset != Vector3.zero) st.Model.localPosition -= st.Offset;
            st.Offset = Vector3.zero;   // never restore the same bob twice
        }
    }

    internal static int Bobbing
    {
        get
        {
            int n = 0;
            foreach (State st in States.Values) if (st.Offset != Vector3.zero) n++;
            return n;
        }
    }

    internal static int Tracked => States.Count;
}
