/*
 * Checks creatures in the gameplay scene: NPCs from the spawn menu, resident walkers, chickens,
 * cave hunters, the sand worm, the squish cube, the void jelly and BOB. Each test starts from
 * GameplayTests.Game and finds components by object name or type. Put sets a player down the way
 * the game's own travel does, and VehicleWaterTests reuses it. Most tests place the player near a
 * creature, advance time with wait or frames, and then read flags such as IsBroken, BreakCount,
 * CurrentTarget and TargetsBroken. Loops that step one frame at a time stop as soon as the awaited
 * state arrives, and a cap ends the loop otherwise so the assert after it fails.
 */
using System.Linq;
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    public class NpcCreatureTests
    {
        static PlayerMovementTest Player => GameplayTests.Player;

        static T Find<T>(string name) where T : Component => StandInEngine.FindByName(name).GetComponent<T>();

        /// <summary>Sets the player down somewhere, as the game's own travel does.</summary>
        internal static void Put(GameHost host, Vector3 place, PlayerMovementTest player = null)
        {
            // With no player given, the main gameplay player is moved.
            player = player ?? Player;
            CharacterController controller = player.GetComponent<CharacterController>();
            // An enabled CharacterController can override a position set on the transform, so it
            // is switched off while the transform is set and switched back on afterwards.
            controller.enabled = false;
            player.transform.position = place;
            controller.enabled = true;
            // Two frames let the game's own updates see the new position before the caller checks
            // anything.
            host.Execute("frames 2");
        }

        /// <summary>
        /// Returns whichever spawn menu is open, whoever owns it, or null when none is open.
        /// </summary>
        static NPCSpawnMenu OpenMenu => Object.FindObjectsByType<NPCSpawnMenu>(FindObjectsSortMode.None).FirstOrDefault(menu => menu.IsOpen);

        [Fact]
        public void OnlySyrelorOrCynetraOpenTheSpawnMenuWhichSpawnsEachKind()
        {
            GameHost host = GameplayTests.Game();
            // Before the chat code has been said, P opens no menu.
            host.Execute("press P");
            Assert.Null(OpenMenu);
            ChatPauseSplitTests.Say(host, "BLOCKVILLE.DEV.SYRELOR");
            host.Execute("press P");
            Assert.Contains("PLAYER 1 — SPAWN NPC", host.Execute("screen"));
            // D, S and Return choose an entry and spawn it, which closes the menu. The newest
            // walker must wear the frog suit visual.
            host.Execute("press D");
            host.Execute("press S");
            host.Execute("press Return");
            Assert.Null(OpenMenu);
            Assert.Equal("Frog Suit NPC Visual", Object.FindObjectsByType<NPCWalker>(FindObjectsSortMode.None).Last().visual.name);
            foreach ((string option, string spawned) in new[] { ("Chicken", "Chaos Chicken 1"), ("Squish Cube", "Squish Cube 1"), ("Void Jelly", "Void Jelly 1"), ("BOB", "BOB 1"), ("Coyote", "Coyote NPC 1") })
            {
                host.Execute("press P");
                host.Execute("frames 2");
                // The menu shows its options in pages. An option written as ") Name" at the end of
                // a line is on the current page; otherwise NEXT > turns the page before the option
                // is clicked.
                if (!host.Execute("screen").Contains(") " + option + "\n")) Play.Click(host, "NEXT >");
                Play.Click(host, option);
                // P closes the menu. Each spawned object is named with the number 1, as the first
                // of its kind.
                host.Execute("press P");
                Assert.Null(OpenMenu);
                Assert.Contains("active=yes", host.Execute("find " + spawned));
            }
            host.Execute("press P");
            // Escape also closes an open menu.
            host.Execute("press Escape");
            Assert.Null(OpenMenu);
        }

        [Fact]
        public void APadPlayerOpensTheSpawnMenuWithDpadLeft()
        {
            GameHost host = GameplayTests.Game();
            GameplayTests.JoinPad(host);
            // Pad Right, typing the chat code and Return enter the code for the pad player. Pad
            // Left then opens a menu whose owner is the controller player, not player 1.
            host.Execute("pad 0 press Right");
            host.Execute("type BLOCKVILLE.DEV.CYNETRA");
            host.Execute("press Return");
            host.Execute("pad 0 press Left");
            Assert.Equal("Controller Player 2", OpenMenu.owner.name);
        }

        [Fact]
        public void ResidentsArePlacedAndWanderOnTheirIslandsWherePoliceChaseTheRobberWhoFlees()
        {
            GameHost host = GameplayTests.Game();
            // The log line confirms that five natural residents were placed when the scene
            // started.
            Assert.True(Play.Logged("NATURAL NPC POPULATION SPAWNED count=5"));
            NPCWalker police = Find<NPCWalker>("Natural Police - Neighborhood Square");
            NPCWalker robber = Find<NPCWalker>("Natural Robber - Neighborhood Alley");
            NPCWalker farmer = Find<NPCWalker>("Natural Farmer - Farm Field");
            Vector3 farmStart = farmer.transform.position;
            host.Execute("wait 2");
            // Two seconds in, the police walker is chasing, the robber is fleeing, and the police
            // target is the robber's own transform.
            Assert.True(police.PoliceIsChasing && robber.RobberIsFleeing);
            Assert.Same(robber.transform, police.PoliceTarget);
            // Over half a minute every walker strays from its start yet stays over its island.
            float farthest = 0f;
            // Sixty half-second waits cover 30 seconds. Only x and z are held within the island
            // collider's bounds, so a walker only has to stay above its island. Meanwhile the
            // farmer's greatest distance from its start must exceed 5.
            for (int i = 0; i < 60; i++)
            {
                host.Execute("wait 0.5");
                farthest = Mathf.Max(farthest, Vector3.Distance(farmStart, farmer.transform.position));
                foreach (NPCWalker walker in new[] { police, robber, farmer })
                {
                    Bounds island = StandInEngine.FindByName(walker == farmer ? "Farm and Forest Island Ground" : "Neighborhood Island Ground").GetComponent<Collider>().bounds;
                    Assert.InRange(walker.transform.position.x, island.min.x, island.max.x);
                    Assert.InRange(walker.transform.position.z, island.min.z, island.max.z);
                }
            }
            Assert.True(farthest > 5f);
        }

        [Fact]
        public void AZombieWalkerBreaksThePlayerButNeverAZombie()
        {
            GameHost host = GameplayTests.Game();
            NPCSpawner spawner = Object.FindAnyObjectByType<NPCSpawner>();
            CharacterSelectionMenu menu = Object.FindAnyObjectByType<CharacterSelectionMenu>();
            // The zombie's look is the template of the Zombie option in the character menu, so the
            // spawned walker is a zombie.
            Transform zombieLook = menu.options.First(option => option.displayName == "Zombie").template;
            // The player and the zombie start 2 units apart on both x and z, which is about 2.8
            // units.
            Put(host, new Vector3(-16f, 0.05f, 12f));
            spawner.SpawnNPCAt(zombieLook, "Zombie", new Vector3(-14f, 0.05f, 14f), Quaternion.identity, null);
            host.Execute("wait 3");
            Assert.True(Player.BreakCount >= 1);
            // After R the player becomes the Zombie character and is set back at the same spot. A
            // short tap of W plus 1.5 seconds must leave BreakCount unchanged.
            host.Execute("press R");
            GameplayTests.Become(host, "Zombie");
            Put(host, new Vector3(-16f, 0.05f, 12f));
            int breaks = Player.BreakCount;
            host.Execute("key W down");
            host.Execute("key W up");
            host.Execute("wait 1.5");
            Assert.Equal(breaks, Player.BreakCount);
        }

        [Fact]
        public void ChickensWanderAndHopAndAHardLandingBreaksOneWhichRebuilds()
        {
            GameHost host = GameplayTests.Game();
            // Three hundred frames in steps of five track the chicken's highest point. It must
            // rise above 0.3 and end more than 2 units from its start.
            ChaosChicken chicken = Object.FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None).First();
            float highest = 0f;
            Vector3 start = chicken.transform.position;
            for (int i = 0; i < 60; i++)
            {
                host.Execute("frames 5");
                highest = Mathf.Max(highest, chicken.transform.position.y);
            }
            Assert.True(highest > 0.3f, "hop " + highest);
            Assert.True(Vector3.Distance(start, chicken.transform.position) > 2f, "wander");
            // Lifting the chicken 5 units lets it fall from that height, and the landing must
            // break it within 1.5 seconds.
            chicken.transform.position += Vector3.up * 5f;
            host.Execute("wait 1.5");
            Assert.True(chicken.IsBroken);
            // About five seconds after the break it stands whole again.
            for (int i = 0; i < 330 && chicken.IsBroken; i++) host.Execute("frames 1");
            Assert.False(chicken.IsBroken);
        }

        [Fact]
        public void TheYetiBreaksWhatEntersItsCaveThenWaitsItsCooldownAndGoesHome()
        {
            GameHost host = GameplayTests.Game();
            YetiHunter yeti = Find<YetiHunter>("Yeti");
            // This spot is inside the yeti's cave. It must choose the player as its target within
            // half a second and break the player 1.5 seconds later.
            Put(host, new Vector3(-86f, 2.55f, 0f));
            host.Execute("wait 0.5");
            Assert.Same(Player.transform, yeti.CurrentTarget);
            host.Execute("wait 1.5");
            Assert.True(Player.IsBroken && yeti.TargetsBroken == 1);
            // After one break the yeti heads home with over 4 seconds of cooldown left.
            Assert.True(yeti.ReturningHome && yeti.HuntCooldownRemaining > 4f);
            // Through the cooldown it takes no one, though the player rebuilds inside its zone,
            // and it gets home; cooled down, it hunts again.
            bool wasHome = false;
            // The loop runs one frame at a time for up to 600 frames while cooldown remains. On
            // every frame the yeti must have no target. wasHome records any frame where it has
            // stopped returning and is within 1.5 of home.
            for (int i = 0; i < 600 && yeti.HuntCooldownRemaining > 0f; i++)
            {
                Assert.False(yeti.HasTarget);
                host.Execute("frames 1");
                wasHome |= !yeti.ReturningHome && yeti.DistanceFromHome < 1.5f;
            }
            Assert.True(wasHome);
            Assert.False(Player.IsBroken);
            // Three more seconds after the cooldown, TargetsBroken rises to 2, because the rebuilt
            // player is still in the zone.
            host.Execute("wait 3");
            Assert.Equal(2, yeti.TargetsBroken);
        }

        [Fact]
        public void ASeatedPlayerIsChasedButNotBrokenAndTheYetiAndCoyoteFollowTargetsOutOfTheirCaves()
        {
            GameHost host = GameplayTests.Game();
            YetiHunter yeti = Find<YetiHunter>("Yeti");
            // A bare GameObject inside the cave serves as a seat, and SetDriving(true) places the
            // player on it. For four seconds the yeti closes to within 3 but does not break a
            // seated player.
            Transform seat = new GameObject("Test Seat").transform;
            seat.position = new Vector3(-88f, 3.5f, 0f);
            Player.SetDriving(true, seat, Vector3.zero);
            host.Execute("wait 4");
            Assert.Same(Player.transform, yeti.CurrentTarget);
            Assert.True(Vector3.Distance(yeti.transform.position, Player.transform.position) < 3f);
            Assert.False(Player.IsBroken);
            // Set down outside the mouth, the player is followed out and broken there.
            Player.SetDriving(false, null, new Vector3(-68f, 2.55f, 0f));
            for (int i = 0; i < 420 && !Player.IsBroken; i++) host.Execute("frames 1");
            Assert.True(Player.IsBroken && yeti.TargetsBroken == 1 && yeti.transform.position.x > -76f);

            YetiHunter coyote = Find<YetiHunter>("Forest Coyote");
            // The test waits up to 600 frames for the rebuild. Put runs two frames, so at z -106
            // the coyote already targets the player. At z -92, outside its cave, the coyote must
            // break the player from beyond z -100.
            for (int i = 0; i < 600 && Player.IsBroken; i++) host.Execute("frames 1");
            Put(host, new Vector3(12f, 4.05f, -106f));
            Assert.Same(Player.transform, coyote.CurrentTarget);
            Put(host, new Vector3(12f, 4.05f, -92f));
            for (int i = 0; i < 420 && !Player.IsBroken; i++) host.Execute("frames 1");
            Assert.True(coyote.quadruped && coyote.TargetsBroken == 1 && Player.IsBroken && coyote.transform.position.z > -100f);
        }

        [Fact]
        public void TheSandWormBreachesAndBreaksTheNearestCharacter()
        {
            GameHost host = GameplayTests.Game();
            Vector3 worm = StandInEngine.FindByName("Sand Worm").transform.position;
            // The player stands 8 units along +x from the worm. Within 12 seconds the player must
            // break at least once and the worm must move more than 3 units along +x.
            Put(host, worm + new Vector3(8f, 0.05f, 0f));
            host.Execute("wait 12");
            Assert.True(Player.BreakCount >= 1);
            Assert.True(StandInEngine.FindByName("Sand Worm").transform.position.x > worm.x + 3f);
        }

        [Fact]
        public void TheSquishCubeFleesTheJellyBreaksThenWaitsAndBobShowsOneEmote()
        {
            GameHost host = GameplayTests.Game();
            SquishCubeNPC cube = Find<SquishCubeNPC>("Floating Island Squish Cube");
            // With the player 3 units away, after one second the cube must be fleeing and the gap
            // must have grown by more than 1.
            Put(host, cube.transform.position + new Vector3(3f, 0f, 0f));
            float gap = Vector3.Distance(cube.transform.position, Player.transform.position);
            host.Execute("wait 1");
            Assert.True(cube.IsFleeing && Vector3.Distance(cube.transform.position, Player.transform.position) > gap + 1f);

            VoidJellyNPC jelly = Find<VoidJellyNPC>("Floating Island Void Jelly");
            // Placed 5 units from the jelly, the player breaks exactly once within 3 seconds.
            Put(host, new Vector3(jelly.transform.position.x + 5f, 18.05f, jelly.transform.position.z));
            host.Execute("wait 3");
            Assert.True(Player.BreakCount == 1);
            host.Execute("press R");
            // After R, standing 1 unit from the jelly for half a second brings no new break,
            // because the jelly is still waiting.
            Put(host, new Vector3(jelly.transform.position.x + 1f, 18.05f, jelly.transform.position.z));
            host.Execute("wait 0.5");
            Assert.Equal(1, Player.BreakCount);

            host.Execute("press R");
            ChatPauseSplitTests.Say(host, "BLOCKVILLE.DEV.CYNETRA");
            // After the chat code, SpawnBob creates BOB 1, which must be in reality and showing an
            // emote.
            Object.FindAnyObjectByType<NPCSpawner>().SpawnBob(Player.transform);
            BobRealityNPC bob = Find<BobRealityNPC>("BOB 1");
            Assert.True(bob.IsInReality && bob.CurrentEmote != BobRealityNPC.BobEmote.None);
            // A BOB without a left arm still claps with the arm he has.
            bob.leftArm = null;
            // The emote is forced for one frame, and the right arm must then turn more than 40
            // degrees, so the clap must still run without the left arm.
            bob.ForceEmoteForTesting(BobRealityNPC.BobEmote.Clap);
            host.Execute("frames 1");
            Assert.True(Quaternion.Angle(Quaternion.identity, bob.rightArm.localRotation) > 40f);
            // Fifteen seconds later BOB must have left reality.
            host.Execute("wait 15");
            Assert.False(bob.IsInReality);
        }
    }
}
