// Stalking, the murder rules, joining an attack, waiting at the exit.
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class MurderTests
{
    [Fact]
    public void Stalking_MarkedPlayerAloneIsStalkedThenAttacked()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 2));
        var alice = level.SpawnPlayer(level.Cell(15, 3), "Alice");
        butler.transform.rotation = Quaternion.LookRotation(alice.transform.position - butler.transform.position);   // facing her
        bool show = Plugin.ShowRemarks.Value;
        Plugin.ShowRemarks.Value = true;
        try
        {
            Engine.Run(1f);
            butler.HitEnemy(0, alice, false, 5);     // marks the hitter
            Assert.True(World.RunUntil(() => World.Logged("Stalking Alice."), 2f));
            Engine.Run(0.5f);
            // The knife look: its sound here, and the clients told.
            Assert.Contains(butler.enemyType.audioClips[1], butler.creatureSFX.OneShots);
            var stalk = NetworkManager.Singleton.CustomMessagingManager.Sent.Single(m => m.Name == "ProperButler.Stalk");
            Assert.Equal(1, stalk.Data[8]);
            Assert.True(butler.agent.speed > 5f);                 // idle 3.5, brisk 4.5
            Assert.Equal(0, butler.currentBehaviourStateIndex);
            Assert.True(World.RunUntil(() => butler.currentBehaviourStateIndex == 2, 9f));
            Engine.Step();
            Assert.Equal(7f * Plugin.StalkSpeedMultiplier.Value, butler.agent.speed, 2);   // vanilla's 7, sped up
            Assert.True(World.Logged("Attacking Alice - alone for 7 s."));
            Assert.True(World.Logged("Murder allowed: Alice is marked and alone."));
            Assert.Contains("Butler: Time to tidy up.", HUDManager.Instance.ChatLines);
        }
        finally { Plugin.ShowRemarks.Value = show; }
    }

    [Fact]
    public void Stalking_AWitnessStopsTheCountdownAndNoMurderStopsShortOfTheAttack()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 2));
        var alice = level.SpawnPlayer(level.Cell(15, 3), "Alice");
        butler.transform.rotation = Quaternion.LookRotation(alice.transform.position - butler.transform.position);   // facing her
        bool noMurder = Plugin.NoMurder.Value;
        Plugin.NoMurder.Value = true;
        try
        {
            Engine.Run(1f);
            butler.HitEnemy(0, alice, false, 5);
            Assert.True(World.RunUntil(() => World.Logged("Would attack Alice now (testing: NoMurder is on)."), 9f));
            Engine.Run(1f);
            Assert.Equal(0, butler.currentBehaviourStateIndex);
            // Bob comes within WitnessRange of her.
            level.SpawnPlayer(level.Cell(10, 2), "Bob", 1, false);
            Assert.True(World.RunUntil(() => World.Logged("Bob is a witness - no attack."), 1f));
            Assert.False(World.State(butler).MurderReady);
        }
        finally { Plugin.NoMurder.Value = noMurder; }
    }

    [Fact]
    public void MurderRules_VanillaSwitchIsScreenedOnTheOwner()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 2));
        var alice = level.SpawnPlayer(level.Cell(15, 3), "Alice");
        var bob = level.SpawnPlayer(level.Cell(10, 2), "Bob", 1, false);   // a witness: no attack of his own
        Engine.Run(1f);
        // Bob, unseen behind the shut door, hits him: marked but not seen lately, so not stalked.
        butler.HitEnemy(0, bob, false, 5);
        Engine.Run(3.2f);
        Assert.True(World.Logged("Bob is MARKED"));
        Assert.False(World.Logged("Stalking"));

        butler.targetPlayer = alice;
        butler.SwitchToBehaviourState(2);
        Assert.Equal(0, butler.currentBehaviourStateIndex);
        Assert.True(World.Logged("Vanilla wanted to murder Alice - blocked"));
        butler.SwitchToBehaviourState(1);                       // never on the owner
        Assert.Equal(0, butler.currentBehaviourStateIndex);

        // Hit id 5 is made -1, so the hit does not make him berserk; the hit itself lets him for 3 s.
        butler.HitEnemy(0, alice, false, 5);
        Assert.Equal(0f, Berserk.GetValue(butler));
        Engine.Run(3.2f);
        butler.SwitchOwnershipAndSetToStateServerRpc(2, alice.actualClientId);
        Assert.Equal(0, butler.currentBehaviourStateIndex);     // marked, but not alone long enough
        butler.HitEnemy(0, alice, false, 5);
        butler.SwitchOwnershipAndSetToStateServerRpc(2, alice.actualClientId);
        Assert.Equal(2, butler.currentBehaviourStateIndex);

        butler.SwitchToBehaviourState(0);
        Engine.Run(3.2f);
        Berserk.SetValue(butler, 2f);
        Plugin.NoMurder.Value = true;
        try
        {
            butler.SwitchToBehaviourStateOnLocalClient(2);      // NoMurder outranks berserk
            Assert.Equal(0, butler.currentBehaviourStateIndex);
            Assert.True(World.Logged("Murder blocked (testing: NoMurder is on)."));
        }
        finally { Plugin.NoMurder.Value = false; }
        butler.SwitchToBehaviourStateOnLocalClient(2);
        Assert.Equal(2, butler.currentBehaviourStateIndex);
    }

    [Fact]
    public void MurderRules_OnlyHisStabIsMultiplied()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 2));
        var alice = level.SpawnPlayer(level.Cell(15, 3), "Alice");
        Engine.Run(1f);
        Berserk.SetValue(butler, 3f);
        butler.targetPlayer = alice;
        butler.SwitchToBehaviourState(2);
        Assert.True(World.RunUntil(() => alice.health < 100, 3f));
        Assert.Equal(100 - 10 * (int)Plugin.KnifeDamageMultiplier.Value, alice.health);   // a stab of 10
        alice.DamagePlayer(10);                                 // any other damage is untouched
        Assert.Equal(70, alice.health);
    }

    [Fact]
    public void Joining_AFreeButlerNearTheVictimJoinsWithTheMarkAndThePoints()
    {
        var level = World.Start(Long);
        var alice = level.SpawnPlayer(level.Cell(20, 2), "Alice");
        var leader = level.SpawnButler(level.Cell(30, 2));
        var near = level.SpawnButler(level.Cell(8, 2));         // 12 m from her, 22 from the leader
        var far = level.SpawnButler(level.Cell(1, 2));          // 19 m from her
        Engine.Run(0.2f);
        leader.HitEnemy(0, alice, false, 5);                    // marks her; a fresh hit lets him attack
        leader.targetPlayer = alice;
        leader.SwitchToBehaviourState(2);
        Assert.Equal(2, leader.currentBehaviourStateIndex);
        Assert.True(World.RunUntil(() => near.currentBehaviourStateIndex == 2, 0.6f));   // one AssistPoll
        Assert.True(World.Logged("Another Butler joins the attack on Alice ("));
        Assert.Same(alice, near.targetPlayer);
        Assert.Contains((int)alice.playerClientId, World.State(near).Marked);
        Assert.Equal(Plugin.NaughtyLimit.Value, World.State(near).Score[(int)alice.playerClientId]);
        Assert.Equal(0, far.currentBehaviourStateIndex);
        Assert.DoesNotContain((int)alice.playerClientId, World.State(far).Marked);
    }

    // Alice gets away from the two of them; later Bob hits the one who joined and is stabbed: that kill is his
    // own to tidy, not a colleague's.
    [Fact]
    public void Joining_AJoinerWhoseVictimGotAwayTidiesHisOwnNextKill()
    {
        var level = World.Start(Long);
        var alice = level.SpawnPlayer(level.Cell(20, 2), "Alice");
        var leader = level.SpawnButler(level.Cell(30, 2));
        var near = level.SpawnButler(level.Cell(8, 2));
        Engine.Run(0.2f);
        leader.HitEnemy(0, alice, false, 5);
        leader.targetPlayer = alice;
        leader.SwitchToBehaviourState(2);
        Assert.True(World.RunUntil(() => near.currentBehaviourStateIndex == 2, 0.6f));
        Leave(alice, level.Cell(20, 2));
        leader.SwitchToBehaviourState(0);
        near.SwitchToBehaviourState(0);
        Engine.Run(5f);
        var bob = level.SpawnPlayer(level.Cell(9, 2), "Bob", 1, false);
        Engine.Run(0.5f);
        near.HitEnemy(1, bob, false, 1);
        near.targetPlayer = bob;
        near.SwitchToBehaviourState(2);
        Assert.True(World.RunUntil(() => bob.isPlayerDead, 10f));
        Assert.True(World.RunUntil(() => World.Logged("Killed Bob - tidying up."), 1f));
    }

    [Fact]
    public void ExitWait_ButlerWaitsAtTheExitSheComesBackThenHeGivesUpKeepingTheMark()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(5, 4));
        var alice = level.SpawnPlayer(level.Cell(3, 2), "Alice");
        float wait = Plugin.ExitWaitSeconds.Value;
        Plugin.ExitWaitSeconds.Value = 5f;
        try
        {
            Engine.Run(1f);
            butler.HitEnemy(0, alice, false, 5);
            Assert.True(World.RunUntil(() => World.Logged("Stalking Alice."), 2f));
            Leave(alice, level.Cell(1, 1));
            Assert.True(World.Logged("Alice left the building - waiting by that exit for 5 s."));
            Assert.True(World.RunUntil(() => World.Logged("Waiting by the exit."), 5f));
            Assert.True(Vector3.Distance(butler.transform.position, level.Cell(1, 1)) < 2.6f);

            // She comes back in: he stalks her again.
            World.Log.Clear();
            alice.transform.position = level.Cell(1, 1);
            alice.isInsideFactory = true;
            Assert.True(World.RunUntil(() => World.Logged("Stalking Alice."), 1f));
            Assert.Null(World.State(butler).ExitWaitTarget);

            // She leaves again and stays out: he gives up after ExitWaitSeconds, the mark kept.
            Leave(alice, level.Cell(1, 1));
            Assert.True(World.RunUntil(() => World.Logged("Gave up waiting for Alice"), 8f));
            Assert.Contains((int)alice.playerClientId, World.State(butler).Marked);
        }
        finally { Plugin.ExitWaitSeconds.Value = wait; }
    }

    // A long corridor: three Butlers can stand more than 15 m apart.
    static readonly string[] Long =
    {
        "#####################################",
        "#...................................#",
        "#...................................#",
        "#...................................#",
        "#####################################",
    };

    static readonly FieldInfo Berserk = typeof(ButlerEnemyAI).GetField("berserkTimer", BindingFlags.NonPublic | BindingFlags.Instance);

    // The player walks to the exit over frames at 4 m/s and goes out through it.
    static void Leave(PlayerControllerB p, Vector3 exit)
    {
        World.Walk(p, exit);
        p.isInsideFactory = false;
        p.transform.position = new Vector3(-50f, 0f, 0f);
        Engine.Run(0.2f);
    }
}
