using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LowGravity;

// Item drift on low-gravity days: now and then the host lets a resting item hop
// a short way and land again, and tells the clients so they play the same hop.
internal static class Drift
{
    internal const string Msg = "SelriTix.LowGravity.Drift";
    const float Duration = 2.6f;   // seconds per hop
    static CustomMessagingManager _registeredOn;   // a new session brings a new manager: re-register
    static float _next;
    internal static int Started, Landed;

    /// <summary>
    /// Safe to call every frame: it registers only once per messaging manager and does nothing
    /// until the network manager is listening.
    /// </summary>
    internal static void EnsureRegistered()
    {
        var mgr = NetworkManager.Singleton;
        var cm = mgr != null && mgr.IsListening ? mgr.CustomMessagingManager : null;
        if (cm == null || cm == _registeredOn) return;
        cm.RegisterNamedMessageHandler(Msg, OnDrift);
        _registeredOn = cm;
    }

    // Host only.
    internal static void HostTick()
    {
        var mgr = NetworkManager.Singleton;
        if (!Gravity.Active || !Plugin.ItemDrift.Value || mgr == null || !mgr.IsServer)
        {
            _next = Time.time + 5f;   // re-arm away from day start
            return;
        }
        if (Time.time < _next) return;
        // The wait is at least 3 s, then scaled by 0.7 to 1.3; a setting of 10 gives a roll every
        // 7 to 13 s.
        _next = Time.time + Mathf.Max(3f, Plugin.ItemDriftInterval.Value) * Random.Range(0.7f, 1.3f);
        TryDriftOne();
    }

    // One object, a few candidate spots, and the roll gives up quietly.
    internal static bool TryDriftOne()
    {
        var pool = new List<GrabbableObject>();
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            if (Eligible(g)) pool.Add(g);
        // Up to six items, each drawn without replacement, so no item is tried twice in one roll.
        for (int tries = 0; tries < 6 && pool.Count > 0; tries++)
        {
            int i = Random.Range(0, pool.Count);
            var it = pool[i];
            pool.RemoveAt(i);
            if (!PickLanding(it, out var from, out var to)) continue;
            float height = Random.Range(0.7f, 1.4f);
            Send(it.NetworkObjectId, from, to, height);   // clients first, then the host's own hop
            Begin(it, from, to, height);
            return true;
        }
        return false;
    }

    static bool Eligible(GrabbableObject it)
    {
        if (it == null || it.isHeld || it.isHeldByEnemy || it.isPocketed || it.parentObject != null
         || !it.grabbable || it.deactivated || it is RagdollGrabbableObject
         || (it is LungProp lp && lp.isLungDocked))
            return false;
        if (it.isInShipRoom || it.isInElevator || it.isInFactory || it.fallTime < 1f
         || !it.reachedFloorTarget || it.itemProperties == null)
            return false;
        if (it.NetworkObject == null || !it.NetworkObject.IsSpawned || IsFlying(it))
            return false;
        if (it.itemProperties.weight > 1.5f)
            return false;
        // Nothing inside the ship's inner room.
        var som = StartOfRound.Instance;
        var p = it.transform.position;
        if (som != null && som.shipInnerRoomBounds != null
         && som.shipInnerRoomBounds.bounds.Contains(p))
            return false;
        return true;
    }

    // A hop to open ground nearby: the way there must be clear of the map's
    // colliders, and the ground must lie close to the height the item rests at.
    static bool PickLanding(GrabbableObject it, out Vector3 from, out Vector3 to)
    {
        from = it.transform.position;
        to = from;
        // Without a round instance, a fixed layer mask is used instead.
        int mapMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1107298561;
        // The item rests verticalOffset above the ground it lies on.
        float rest = it.itemProperties.verticalOffset;
        var som = StartOfRound.Instance;
        for (int tries = 0; tries < 5; tries++)
        {
            Vector2 c = Random.insideUnitCircle.normalized * Random.Range(1f, 2.2f);
            var land = from + new Vector3(c.x, 0f, c.y);
            // Tested 0.6 above the ground so low floor bumps don't count as blocking.
            if (Physics.Linecast(from + Vector3.up * 0.6f, land + Vector3.up * 0.6f, mapMask, QueryTriggerInteraction.Ignore))
                continue;
            // The ground probe runs from 1.5 above to 2.5 below the spot; the resting height there
            // must be within 1.2 of the current one.
            if (!Physics.Raycast(land + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, mapMask, QueryTriggerInteraction.Ignore)
             || Mathf.Abs(hit.point.y + rest - from.y) > 1.2f)   // raised crate, ramp nub, sunken corner
                continue;
            // Never land inside the ship's inner room.
            var spot = hit.point + Vector3.up * rest;
            if (som != null && som.shipInnerRoomBounds != null
             && som.shipInnerRoomBounds.bounds.Contains(spot + Vector3.up * 0.3f))
                continue;
            to = spot;
            return true;
        }
        return false;
    }

    static void Send(ulong id, Vector3 from, Vector3 to, float h)
    {
        var mgr = NetworkManager.Singleton;
        var targets = new List<ulong>();
        foreach (var cl in mgr.ConnectedClientsIds)
            if (cl != NetworkManager.ServerClientId) targets.Add(cl);
        // The caller still runs Begin, so the host hops even when alone.
        if (targets.Count == 0) return;   // no other players: Begin alone
        // Payload is an 8-byte id, two 12-byte vectors and a 4-byte float: 36 bytes, within the 64
        // reserved.
        using var data = new FastBufferWriter(64, Allocator.Temp);
        data.WriteValueSafe(id);
        data.WriteValueSafe(from);
        data.WriteValueSafe(to);
        data.WriteValueSafe(h);
        mgr.CustomMessagingManager.SendNamedMessage(Msg, targets, data,
            NetworkDelivery.Reliable);
    }

    static void OnDrift(ulong sender, FastBufferReader r)
    {
        // The host never receives its own message, because Send leaves the server out of the
        // targets.
        if (sender != NetworkManager.ServerClientId) return;   // from our own host
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out Vector3 from);
        r.ReadValueSafe(out Vector3 to);
        r.ReadValueSafe(out float h);
        var mgr = NetworkManager.Singleton;
        if (mgr == null || !mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out var no))
            return;
        var it = no.GetComponentInChildren<GrabbableObject>();
        // A repeated message for an item already in the air does not start a second flight.
        if (it != null && !IsFlying(it)) Begin(it, from, to, h);
    }

    static void Begin(GrabbableObject it, Vector3 from, Vector3 to, float h)
    {
        Flights.Add(new Flight { Item = it, From = from, To = to, Height = h,
                                 Spin = Random.onUnitSphere * Random.Range(40f, 120f) });
        Started++;
    }

    internal static bool IsFlying(GrabbableObject it)
    {
        foreach (var f in Flights) if (f.Item == it) return true;
        return false;
    }

    static readonly List<Flight> Flights = new List<Flight>();

    class Flight
    {
        public GrabbableObject Item;
        public Vector3 From, To;
        public float Height, T;
        public Vector3 Spin;
    }

    internal static void Tick()
    {
        if (Flights.Count == 0) return;
        float dt = Time.deltaTime;
        // Walks backwards so RemoveAt does not skip the next flight.
        for (int i = Flights.Count - 1; i >= 0; i--)
        {
            var f = Flights[i];
            var it = f.Item;
            if (it == null || it.isHeld || it.isHeldByEnemy || it.parentObject != null)
            {
                Flights.RemoveAt(i);   // someone else owns it now: hands off
                continue;
            }
            // T rises by 1 every 2.6 s; values past 1 are clamped below.
            f.T += dt / Duration;
            float u = Mathf.Clamp01(f.T);
            float e = u * u * (3f - 2f * u);   // ease in-out
            // The arc peaks at u = 0.5 at exactly Height: 4 * h * 0.5 * 0.5 = h.
            var p = Vector3.Lerp(f.From, f.To, e) + Vector3.up * (4f * f.Height * u * (1f - u));
            // The game's fall positions are kept in parent space, so the world point is converted
            // first.
            var pLocal = it.transform.parent != null ? it.transform.parent.InverseTransformPoint(p) : p;
            // Pinning fallTime and both fall positions to the current point keeps the game's own
            // fall code from pulling the item elsewhere mid-hop.
            it.fallTime = 1f;
            it.startFallingPosition = pLocal;
            it.targetFloorPosition = pLocal;
            it.transform.position = p;
            if (u < 1f)
            {
                it.reachedFloorTarget = true;
                it.hasHitGround = true;
                it.transform.Rotate(f.Spin * dt, Space.World);
            }
            else
            {
                // Landed: hand the object back to the game's own floor handling.
                it.floorYRot = -1;
                // Clearing these lets the game's floor code settle the item from where it landed.
                it.reachedFloorTarget = false;
                it.hasHitGround = false;
                Flights.RemoveAt(i);
                Landed++;
            }
        }
    }

    internal static void Reset() { Flights.Clear(); }
}
