using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using WeatherRegistry;

/*
 * BepInEx's and the game's part, for the example and the tests: the plug-ins loaded as the chainloader loads them,
 * and a small moon laid out as the game lays it out, the ship in orbit above it.
 */
public class Moon
{
    public SelectableLevel Level, Company;
    public StartOfRound Round;
    public PlayerControllerB Player;
    public NetworkManager Host;
    public readonly List<GrabbableObject> Scrap = new();
    public EnemyAI Enemy;
    public VehicleController Cruiser;

    // WeatherRegistry and ModMenu first, then Low Gravity from its assembly, then WeatherRegistry's setup; once.
    public static void LoadPlugins()
    {
        if (Chainloader.PluginInfos.ContainsKey(LowGravity.Plugin.Guid)) return;
        Chainloader.PluginInfos["mrov.WeatherRegistry"] = new PluginInfo();
        Chainloader.PluginInfos[LowGravity.MenuHooks.ModMenuGuid] = new PluginInfo();
        Chainloader.Load(Assembly.Load("LowGravity"));
        WeatherManager.Setup();
    }

    // A host with one client, the ship, a floor, three light items dropped outside, a walking enemy and a cruiser.
    public static Moon Build()
    {
        LoadPlugins();
        Engine.LoadScene();
        var m = new Moon();
        m.Host = NetworkManager.Singleton = new NetworkManager { IsServer = true, IsListening = true, ConnectedClientsIds = { 0, 1 } };
        m.Level = new SelectableLevel { PlanetName = "Test moon", planetHasTime = true };
        m.Company = new SelectableLevel { PlanetName = "The Company" };
        m.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        m.Round.levels = new[] { m.Level, m.Company };
        m.Round.currentLevel = m.Level;
        m.Round.shipInnerRoomBounds = Box("Ship room", new Vector3(0f, 1.5f, 0f), new Vector3(6f, 3f, 12f));
        m.Round.shipInnerRoomBounds.isTrigger = true;
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        new GameObject("RoundManager").AddComponent<RoundManager>();
        var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

        var body = new GameObject("Player");
        m.Player = body.AddComponent<PlayerControllerB>();
        m.Player.thisController = body.AddComponent<CharacterController>();
        network.localPlayerController = m.Round.localPlayerController = m.Player;

        for (var i = 0; i < 3; i++) m.Scrap.Add(Drop(new Vector3(10f + 4f * i, 0.2f, 8f), (ulong)(10 + i)));

        var enemy = Spawn<EnemyAI>("Enemy", new Vector3(-10f, 0f, 10f), 20);
        var model = new GameObject("Model");
        model.transform.parent = enemy.transform;
        enemy.creatureAnimator = model.AddComponent<Animator>();
        enemy.agent = enemy.gameObject.AddComponent<NavMeshAgent>();
        enemy.agent.destination = new Vector3(-10f, 0f, 60f);
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        m.Enemy = enemy;

        m.Cruiser = Spawn<VehicleController>("Cruiser", new Vector3(0f, 0f, -20f), 30);
        m.Cruiser.mainRigidbody = m.Cruiser.gameObject.AddComponent<Rigidbody>();
        return m;
    }

    public static Collider Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<Collider>();
        box.transform.position = center;
        box.size = size;
        return box;
    }

    public static T Spawn<T>(string name, Vector3 at, ulong id) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var net = go.AddComponent<NetworkObject>();
        net.NetworkObjectId = id;
        net.Spawn();
        return go.AddComponent<T>();
    }

    // Dropped from a metre up onto the spot, as a player's hands drop it.
    public static GrabbableObject Drop(Vector3 at, ulong id)
    {
        var item = Spawn<GrabbableObject>("Scrap " + id, at + Vector3.up, id);
        item.itemProperties = new Item { weight = 1.1f, verticalOffset = 0.2f };
        item.startFallingPosition = at + Vector3.up;
        item.targetFloorPosition = at;
        item.fallTime = 0f;
        return item;
    }

    // An item of the plug-in's ModMenu tab, pressed as the host presses it.
    public static string Press(string name) => ModMenu.MenuApi.Press("Low Gravity", name);

    public void Land() => Round.inShipPhase = false;
    public void TakeOff() => Round.inShipPhase = true;
}
