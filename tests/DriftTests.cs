/*
 * Checks drifting scrap on the host and on a client. The host picks a loose light item, flies it
 * and sends one 36-byte message to client 1. A client that receives the message flies its own item
 * with the same NetworkObjectId to the same spot. Drift.Started and Drift.Landed are counters that
 * the tests compare before and after, so they need no reset between tests.
 */
using System.Linq;
using LowGravity;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class DriftTests : Day
{
    // The client's side: a NetworkManager of its own, whose plug-in registers its handler in the next frame.
    private static CustomMessagingManager JoinAsClient()
    {
        NetworkManager.Singleton = new NetworkManager { IsListening = true };
        Engine.Frame();
        return NetworkManager.Singleton.CustomMessagingManager;
    }

    private static GrabbableObject ClientCopy(GrabbableObject of, Vector3 at) =>
        Moon.Spawn<GrabbableObject>("Client copy", at, of.NetworkObjectId);

    [Fact]
    public void The_host_drifts_a_loose_light_item_and_the_client_flies_it_the_same_way()
    {
        LandOnLowGravity();
        var started = Drift.Started;
        // The loop runs up to 900 frames, or 15 seconds, until Drift.Started moves; after that
        // exactly one scrap is flying and exactly one message has been sent.
        for (var i = 0; i < 60 * 15 && Drift.Started == started; i++) Engine.Frame();
        var item = Moon.Scrap.Single(Drift.IsFlying);
        var from = item.transform.position;
        var sent = Moon.Host.CustomMessagingManager.Sent.Single();
        Assert.Equal(("SelriTix.LowGravity.Drift", 1UL, 36), (sent.Name, sent.Target, sent.Bytes.Length));

        var landed = Drift.Landed;
        // The item is still flying at 2.5 s and has landed once by 2.7 s, 1 to 2.2 m away on the
        // flat, at the floor height of 0.2.
        Engine.Run(2.5f);
        Assert.True(Drift.IsFlying(item));
        Engine.Run(0.2f);
        Assert.Equal(landed + 1, Drift.Landed);
        var to = item.transform.position;
        var way = to - from;
        way.y = 0f;
        Assert.InRange(way.magnitude, 1f, 2.2f);
        Assert.Equal(0.2f, to.y, 4);
        // One more frame passes before hasHitGround is set.
        Engine.Frame();
        Assert.True(item.hasHitGround);

        var client = JoinAsClient();
        var copy = ClientCopy(item, from);
        client.Receive(sent.Name, NetworkManager.ServerClientId, sent.Bytes);
        Assert.True(Drift.IsFlying(copy));
        Engine.Run(2.7f);
        // 2.7 s matches the host's 2.5 + 0.2, so the copy ends exactly where the host's item
        // landed.
        Assert.Equal(to, copy.transform.position);
    }

    [Fact]
    public void Orders_from_a_client_for_an_unspawned_item_or_one_already_flying_start_nothing()
    {
        LandOnLowGravity();
        Engine.Run(1f);
        Assert.True(Drift.TryDriftOne());
        var sent = Moon.Host.CustomMessagingManager.Sent.Single();
        var item = Moon.Scrap.Single(Drift.IsFlying);
        var client = JoinAsClient();
        var started = Drift.Started;

        // With no copy spawned yet, the order starts nothing. Then an order from client 2, which
        // is not the server, is ignored, and of two orders from the server only the first starts a
        // flight, so Started rises by one.
        client.Receive(sent.Name, NetworkManager.ServerClientId, sent.Bytes);
        Assert.Equal(started, Drift.Started);
        var copy = ClientCopy(item, item.transform.position);
        client.Receive(sent.Name, 2, sent.Bytes);
        Assert.False(Drift.IsFlying(copy));
        client.Receive(sent.Name, NetworkManager.ServerClientId, sent.Bytes);
        client.Receive(sent.Name, NetworkManager.ServerClientId, sent.Bytes);
        Assert.Equal(started + 1, Drift.Started);
    }

    [Fact]
    public void Held_heavy_in_ship_and_falling_items_never_drift()
    {
        LandOnLowGravity();
        Engine.Run(1f);
        // Each scrap is ruled out a different way: the first is held, the second weighs 2, the
        // third is moved to (2.9, 0.2, 0), and a new drop is still falling.
        Moon.Scrap[0].isHeld = true;
        Moon.Scrap[1].itemProperties.weight = 2f;
        Moon.Scrap[2].transform.position = new Vector3(2.9f, 0.2f, 0f);
        Moon.Drop(new Vector3(-20f, 0.2f, 20f), 50);
        Assert.False(Drift.TryDriftOne());
    }

    [Fact]
    public void A_wall_in_the_way_or_a_ledge_gives_no_flight()
    {
        LandOnLowGravity();
        Engine.Run(1f);
        Moon.Scrap[1].isHeld = Moon.Scrap[2].isHeld = true;
        var item = Moon.Scrap[0];
        var at = item.transform.position;
        // Four walls, 0.1 m thick and 2 m high and wide, stand 0.6 m from the item on every side
        // and block each level direction.
        var walls = new[] { (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f) }.Select(d => Moon.Box("Wall",
            at + new Vector3(d.Item1 * 0.6f, 1f, d.Item2 * 0.6f), new Vector3(d.Item2 == 0f ? 0.1f : 2f, 2f, d.Item1 == 0f ? 0.1f : 2f))).ToArray();
        Assert.False(Drift.TryDriftOne());

        foreach (var wall in walls) Object.Destroy(wall.gameObject);
        // The crate spans 0.4 to 1.8 m above the item's old spot, and the item is moved to 2 m, so
        // it rests just over the crate's top edge.
        Moon.Box("Crate", at + new Vector3(0f, 1.1f, 0f), new Vector3(1.4f, 1.4f, 1.4f));
        item.transform.position = at + new Vector3(0f, 2f, 0f);
        Assert.False(Drift.TryDriftOne());
    }
}
