// Stand-in for the game's own classes (Lethal Company's Assembly-CSharp): the fields the plug-in reads and writes, and
// the methods it patches under the names it patches. A body does only what a result of the plug-in is seen through:
// a player's fall and landing, damage taking health, an item's fall, the day's weather roll. Patched methods are
// NoInlining, or the JIT could inline them past Harmony's patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity }

public class SelectableLevel
{
    public string PlanetName;
    public bool planetHasTime;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class Item
{
    public float weight = 1f;
    public float verticalOffset;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, travellingToNewLevel;
    public Collider shipInnerRoomBounds;
    public int collidersAndRoomMaskAndDefault = 1107298561;

    private void Awake() => Instance = this;

    // The day's roll: each moon gets one of the game's own weathers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0)
    {
        foreach (var level in levels) level.currentWeather = (LevelWeatherType)Random.Range(-1, 6);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new();
    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class EnemyAI : NetworkBehaviour
{
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public bool isEnemyDead;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isHeldByEnemy, isPocketed, deactivated;
    public bool isInShipRoom, isInElevator, isInFactory;
    public Transform parentObject;
    public float fallTime = 1f;
    public bool reachedFloorTarget, hasHitGround;
    public Vector3 startFallingPosition, targetFloorPosition;
    public int floorYRot;

    // A loose item falls until fallTime reaches 1, then settles on its floor target.
    private void Update()
    {
        if (isHeld || parentObject != null) return;
        if (fallTime < 1f) FallWithCurve();
        else if (!reachedFloorTarget)
        {
            reachedFloorTarget = hasHitGround = true;
            transform.localPosition = targetFloorPosition;
        }
    }

    // The fall covers 6 / height of the way a second: higher falls take longer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallWithCurve()
    {
        var height = startFallingPosition.y - targetFloorPosition.y;
        fallTime += Mathf.Abs(Time.deltaTime * 6f / height);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
    }
}

public class RagdollGrabbableObject : GrabbableObject { }

public class LungProp : GrabbableObject
{
    public bool isLungDocked;
}

public class VehicleController : NetworkBehaviour
{
    public Rigidbody mainRigidbody;

    // The cruiser's driving is not here; its body falls with Physics.gravity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public CharacterController thisController;
        public bool jetpackControls, isClimbingLadder, isUnderwater, isPlayerDead;
        public bool inSpecialInteractAnimation, inShockingMinigame, takingFallDamage;
        public float fallValue, fallValueUncapped, jumpForce = 13f;
        public Vector3 externalForceAutoFade;
        public int health = 100;
        private bool _airborne;

        // Airborne, the fall speed builds by 38 a second and past -35 the fall will hurt; grounded again, the landing
        // is judged.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (thisController == null || isPlayerDead) return;
            if (!thisController.isGrounded)
            {
                _airborne = true;
                fallValue -= 38f * Time.deltaTime;
                fallValueUncapped -= 38f * Time.deltaTime;
                if (fallValueUncapped < -35f) takingFallDamage = true;
            }
            else if (_airborne)
            {
                _airborne = false;
                PlayerHitGroundEffects();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerHitGroundEffects()
        {
            if (takingFallDamage && fallValueUncapped < -35f)
                DamagePlayer(fallValueUncapped < -48f ? 100 : 50, CauseOfDeath.Gravity, fallDamage: true);
            takingFallDamage = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, bool fallDamage = false)
        {
            health -= damageNumber;
            if (health <= 0) isPlayerDead = true;
        }
    }
}
