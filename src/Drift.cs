/*
 * On a Low Gravity day the host now and then lifts one loose piece of light scrap lying outside
 * the ship and floats it along a short arc to a nearby spot. HostTick times the attempts, and
 * TryDriftOne picks an item with Eligible and a landing with PickLanding. Send then tells the
 * other clients while Begin starts the flight locally, and clients start the same flight from
 * OnDrift once EnsureRegistered has hooked the message. Tick moves every flight in the shared
 * Flights list on each machine, frame by frame, until it lands.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LowGravity;

/*
 * On a Low Gravity day, loose scrap now and then starts to drift. It rises, moves a short way and settles back
 * down. The host picks the item and the landing spot and tells the clients, and every machine runs the flight itself.
 */
internal static class Drift
{
    /// <summary>
    /// Name of the custom named message; Send and the handler registered in EnsureRegistered must
    /// use the same string.
    /// </summary>
    internal const string Msg = "SelriTix.LowGravity.Drift";

    /// <summary>
    /// One flight in progress. T is progress from 0 to 1, growing by deltaTime / Duration each
    /// frame, and Spin is a rotation in degrees per second about world axes.
    /// </summary>
    private class Flight
    {
        public GrabbableObject Item;
        public Vector3 From;
        public Vector3 To;
        public float Height;
        public float T;
        public Vector3 Spin;
    }

    /// <summary>
    /// Shared by HostTick, OnDrift, IsFlying and Tick; an item gets at most one entry because both
    /// starting paths check IsFlying first, the host through Eligible.
    /// </summary>
    private static readonly List<Flight> Flights = new();
    /// <summary>
    /// Seconds from lift-off to landing.
    /// </summary>
    private const float Duration = 2.6f;

    /// <summary>
    /// The manager the handler was last registered on, so a new manager in a later session gets the
    /// handler again and the same one is not registered twice.
    /// </summary>
    private static CustomMessagingManager _registeredOn;
    /// <summary>
    /// Time.time of the next host attempt.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Counts of flights begun and finished on this machine.
    /// </summary>
    internal static int Started, Landed;

    internal static void EnsureRegistered()
    {
        var nm = NetworkManager.Singleton;
        var cm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
        if (cm == null || cm == _registeredOn) return;
        cm.RegisterNamedMessageHandler(Msg, OnDrift);
        _registeredOn = cm;
    }

    // The host decides: lift one piece of scrap every so often.
    internal static void HostTick()
    {
        var nm = NetworkManager.Singleton;
        // While the day is off or this is not the server, the next attempt keeps being pushed 5
        // seconds ahead, so the first drift comes at least 5 seconds after the day turns on.
        if (!Gravity.Active || !Plugin.ItemDrift.Value || nm == null || !nm.IsServer)
        {
            _next = Time.time + 5f;
            return;
        }

        if (Time.time < _next) return;
        // The wait has a floor of 3 seconds and is jittered by 30% either way: a setting of 10
        // gives 7 to 13 seconds, a setting of 1 gives 2.1 to 3.9. The timer is reset even when no
        // item drifts.
        _next = Time.time + Mathf.Max(3f, Plugin.ItemDriftInterval.Value) * Random.Range(0.7f, 1.3f);
        TryDriftOne();
    }

    internal static bool TryDriftOne()
    {
        var loose = new List<GrabbableObject>();
        foreach (var it in Object.FindObjectsOfType<GrabbableObject>())
            if (Eligible(it)) loose.Add(it);

        // Up to six candidates are drawn at random without repeats; one whose landing search fails
        // is dropped and the next is tried.
        for (var attempt = 0; attempt < 6 && loose.Count > 0; attempt++)
        {
            var k = Random.Range(0, loose.Count);
            var item = loose[k];
            loose.RemoveAt(k);

            if (PickLanding(item, out var from, out var to))
            {
                var height = Random.Range(0.7f, 1.4f);
                // Clients are told before the host begins its own copy, and both run from the same
                // from, to and height.
                Send(item.NetworkObjectId, from, to, height);
                Begin(item, from, to, height);
                return true;
            }
        }

        return false;
    }

    // Light scrap lying at rest outside, not in the ship.
    private static bool Eligible(GrabbableObject it)
    {
        if (it == null || it.isHeld || it.isHeldByEnemy || it.isPocketed ||
            it.parentObject != null || !it.grabbable || it.deactivated) return false;
        if (it is RagdollGrabbableObject) return false;
        if (it is LungProp lung && lung.isLungDocked) return false;
        if (it.isInShipRoom || it.isInElevator || it.isInFactory) return false;
        // A fallTime below 1 means the game's own fall is still running.
        if (it.fallTime < 1f || !it.reachedFloorTarget || it.itemProperties == null) return false;
        if (it.NetworkObject == null || !it.NetworkObject.IsSpawned) return false;
        if (IsFlying(it)) return false;
        if (it.itemProperties.weight > 1.5f) return false;

        var so = StartOfRound.Instance;
        var pos = it.transform.position;
        if (so != null && so.shipInnerRoomBounds != null &&
            so.shipInnerRoomBounds.bounds.Contains(pos)) return false;
        return true;
    }

    private static bool PickLanding(GrabbableObject it, out Vector3 from, out Vector3 to)
    {
        from = it.transform.position;
        to = from;
        // Without StartOfRound a fixed mask is used, and the ship-room check below is skipped
        // because so is null too.
        var mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : 1107298561;
        var off = it.itemProperties.verticalOffset;
        var so = StartOfRound.Instance;

        // Five random directions are tried; the first that passes every check wins.
        for (var tryN = 0; tryN < 5; tryN++)
        {
            // A horizontal step of 1 to 2.2 units in a random direction.
            var d = Random.insideUnitCircle.normalized * Random.Range(1f, 2.2f);
            var aim = from + new Vector3(d.x, 0f, d.y);

            // Nothing thick to float over, and somewhere solid to come down on.
            if (Physics.Linecast(from + Vector3.up * 0.6f, aim + Vector3.up * 0.6f, mask,
                    QueryTriggerInteraction.Ignore)) continue;
            // Casting down from 1.5 above the aim over 4 units means ground from 1.5 above to 2.5
            // below the aim counts.
            if (!Physics.Raycast(aim + Vector3.up * 1.5f, Vector3.down,
                    out var hit, 4f, mask, QueryTriggerInteraction.Ignore)) continue;
            // The resting point, ground plus the item's vertical offset, must be within 1.2 of the
            // current height: from.y 10 with a rest height of 11.5 is rejected.
            if (Mathf.Abs(hit.point.y + off - from.y) > 1.2f) continue;

            var p = hit.point + Vector3.up * off;
            if (so != null && so.shipInnerRoomBounds != null &&
                so.shipInnerRoomBounds.bounds.Contains(p + Vector3.up * 0.3f)) continue;

            to = p;
            return true;
        }

        return false;
    }

    private static void Send(ulong id, Vector3 from, Vector3 to, float h)
    {
        var nm = NetworkManager.Singleton;
        var targets = new List<ulong>();
        foreach (var cid in nm.ConnectedClientsIds)
            if (cid != NetworkManager.ServerClientId) targets.Add(cid);
        // With no clients besides the host nothing is sent, but the host still flies the item
        // itself.
        if (targets.Count == 0) return;

        // The payload is a ulong, two Vector3s and a float, 36 bytes, inside the 64 reserved;
        // OnDrift must read the fields in this same order.
        using var fb = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, -1);
        fb.WriteValueSafe(id);
        fb.WriteValueSafe(from);
        fb.WriteValueSafe(to);
        fb.WriteValueSafe(h);
        nm.CustomMessagingManager.SendNamedMessage(Msg, targets, fb, NetworkDelivery.Reliable);
    }

    private static void OnDrift(ulong sender, FastBufferReader r)
    {
        // Only the server gives these orders.
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out Vector3 from);
        r.ReadValueSafe(out Vector3 to);
        r.ReadValueSafe(out float h);

        var nm = NetworkManager.Singleton;
        // An id that is not spawned on this client is ignored.
        if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return;
        var it = obj.GetComponentInChildren<GrabbableObject>();
        // A flight already running for this item is not restarted.
        if (it != null && !IsFlying(it)) Begin(it, from, to, h);
    }

    private static void Begin(GrabbableObject it, Vector3 from, Vector3 to, float h)
    {
        // Spin points in a random direction at 40 to 120 degrees per second.
        Flights.Add(new Flight
        {
            Item = it, From = from, To = to, Height = h,
            Spin = Random.onUnitSphere * Random.Range(40f, 120f),
        });
        Started++;
    }

    internal static bool IsFlying(GrabbableObject it)
    {
        foreach (var f in Flights) if (f.Item == it) return true;
        return false;
    }

    // Runs on every machine. The fall fields are in the parent's local space, the transform is set in world space.
    internal static void Tick()
    {
        if (Flights.Count == 0) return;
        var dt = Time.deltaTime;

        // Walks backwards so RemoveAt does not skip the next entry.
        for (var i = Flights.Count - 1; i >= 0; i--)
        {
            var f = Flights[i];
            var it = f.Item;
            // A flight ends early if the item is gone, picked up or parented, leaving it wherever
            // the last frame put it.
            if (it == null || it.isHeld || it.isHeldByEnemy || it.parentObject != null)
            {
                Flights.RemoveAt(i);
                continue;
            }

            // After 2.6 seconds T reaches 1.
            f.T += dt / Duration;
            var t = Mathf.Clamp01(f.T);
            // Smoothstep eases the horizontal move in and out; at t 0.25, s is 0.15625.
            var s = t * t * (3f - 2f * t);
            // The added rise 4·h·t·(1−t) is zero at both ends and h at t 0.5; with h 1, t 0.25
            // gives 0.75.
            var world = Vector3.Lerp(f.From, f.To, s) + Vector3.up * (4f * f.Height * t * (1f - t));
            var local = it.transform.parent != null
                ? it.transform.parent.InverseTransformPoint(world) : world;

            // fallTime 1 with start and target both at the current point keeps the game's fall at
            // rest on this spot.
            it.fallTime = 1f;
            it.startFallingPosition = local;
            it.targetFloorPosition = local;
            it.transform.position = world;
            if (t < 1f)
            {
                // Mark the item as landed so the game's own fall does not fight the flight.
                it.reachedFloorTarget = true;
                it.hasHitGround = true;
                // Spin is applied only while in the air.
                it.transform.Rotate(f.Spin * dt, Space.World);
            }
            else
            {
                // Flight over: hand the item back to the game's fall handling.
                it.floorYRot = -1;
                it.reachedFloorTarget = false;
                it.hasHitGround = false;
                Flights.RemoveAt(i);
                Landed++;
            }
        }
    }

    /// <summary>
    /// Drops every flight at once; the Started and Landed counts are kept.
    /// </summary>
    internal static void Reset() => Flights.Clear();
}
