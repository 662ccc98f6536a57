/*
 * Tests that a low-gravity day slows enemy animation, bobs enemy models and softens navigation
 * without stacking across frames. They also check that values return to their base when the effect
 * is undone, the ship takes off or the options are turned off.
 */
using LowGravity;
using UnityEngine;
using Xunit;

// An enemy type from outside the game's assembly, as another mod adds one.
public class ModdedEnemy : EnemyAI { }

public class MonsterTests : Day
{
    /// <summary>
    /// Every test uses the moon's default enemy. As the take-off assertion shows, its base values
    /// are animator speed 1, acceleration 8 and angular speed 120.
    /// </summary>
    private EnemyAI Enemy => Moon.Enemy;

    [Fact]
    public void Monsters_float_through_the_day_without_compounding_and_are_put_back_after()
    {
        LandOnLowGravity();
        var model = Enemy.creatureAnimator.transform;
        var highest = 0f;
        // Running 180 frames checks that the 0.75 multiplier is applied to the saved base each
        // frame; compounding would give 0.75, then 0.5625, and so on.
        for (var i = 0; i < 180; i++)
        {
            Engine.Frame();
            Assert.Equal(0.75f, Enemy.creatureAnimator.speed);
            highest = Mathf.Max(highest, model.localPosition.y);
        }
        // The bob must rise noticeably but stay low, between 0.05 and 0.25 units.
        Assert.InRange(highest, 0.05f, 0.25f);
        Assert.Equal(8f * 0.4f, Enemy.agent.acceleration);
        Assert.Equal(120f * 0.5f, Enemy.agent.angularSpeed);
        Monsters.Undo();
        Assert.Equal(0f, model.localPosition.y);

        // Undo cleared only the bob offset, so taking off and one more frame must restore speed,
        // acceleration and angular speed as well.
        Moon.TakeOff();
        Engine.Frame();
        Assert.Equal((1f, 8f, 120f, 0f),
            (Enemy.creatureAnimator.speed, Enemy.agent.acceleration, Enemy.agent.angularSpeed, model.localPosition.y));
    }

    [Fact]
    public void A_modded_enemy_gets_no_bob_and_a_client_leaves_agents_alone()
    {
        var modded = Moon.Spawn<ModdedEnemy>("Modded enemy", new Vector3(-20f, 0f, 0f), 21);
        modded.creatureAnimator = new GameObject("Modded model").AddComponent<Animator>();
        modded.creatureAnimator.transform.parent = modded.transform;
        modded.agent = modded.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        modded.agent.destination = new Vector3(-20f, 0f, 50f);
        RoundManager.Instance.SpawnedEnemies.Add(modded);
        // When the host is not the server, agent settings stay untouched, so the default enemy
        // keeps acceleration 8 below.
        Moon.Host.IsServer = false;

        LandOnLowGravity();
        Engine.Run(3f);
        Assert.Equal(0.75f, modded.creatureAnimator.speed);
        // The modded type still gets the slower gait but no model bob.
        Assert.Equal(0f, modded.creatureAnimator.transform.localPosition.y);
        Assert.Equal(8f, Enemy.agent.acceleration);
    }

    [Fact]
    public void A_value_changed_by_something_else_becomes_the_base_and_is_kept_at_the_end()
    {
        LandOnLowGravity();
        // Outside writes become the new base: speed 2 becomes 2 × 0.75 = 1.5, and acceleration 20
        // becomes 20 × 0.4 = 8.
        Enemy.creatureAnimator.speed = 2f;
        Enemy.agent.acceleration = 20f;
        Engine.Run(1f);
        Assert.Equal(1.5f, Enemy.creatureAnimator.speed);
        Assert.Equal(8f, Enemy.agent.acceleration);

        Enemy.agent.angularSpeed = 33f;
        // Turning both options off restores the latest bases, including the 33 written while the
        // effect was active.
        Plugin.EnemyFloatyGait.Value = Plugin.EnemyDrift.Value = false;
        Engine.Frame();
        Assert.Equal((2f, 20f, 33f), (Enemy.creatureAnimator.speed, Enemy.agent.acceleration, Enemy.agent.angularSpeed));
    }
}
