/*
 * Checks vehicles and deep water in the gameplay scene: the car, boat, minecart and plane, plus
 * the scene's own boat and floating-island verifiers. Most tests start from GameplayTests.Game,
 * place the player with NpcCreatureTests.Put, press E to board or leave, and hold movement keys
 * for set waits. They then read transforms, flags and log lines. Play.Logged searches the engine
 * log for a line that contains the text. A second player joins on a pad through
 * GameplayTests.JoinPad and boards with pad commands.
 */
using System.Linq;
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    public class VehicleWaterTests
    {
        static PlayerMovementTest Player => GameplayTests.Player;

        static Transform Find(string name) => StandInEngine.FindByName(name).transform;

        static void Put(GameHost host, Vector3 place) => NpcCreatureTests.Put(host, place);

        [Fact]
        public void TheCarTakesADriverAndAPassengerDrivesThroughTheSnowmanAndOpensTheGarage()
        {
            GameHost host = GameplayTests.Game();
            Transform car = Find("Red Car"), door = Find("Garage Door");
            host.Execute("wait 1");
            // One second in, the garage door must be raised above 3.5.
            Assert.True(door.position.y > 3.5f);
            Put(host, new Vector3(-9.5f, 0.05f, -12f));
            host.Execute("press E");
            Assert.True(Player.IsDriving);
            // The first rider's parent is the object named Passenger Seat 1, and the pad player's
            // E equivalent, Y, fills Passenger Seat 2.
            Assert.Equal("Passenger Seat 1", Player.transform.parent.name);

            PlayerMovementTest second = GameplayTests.JoinPad(host);
            NpcCreatureTests.Put(host, new Vector3(-14.5f, 0.05f, -12f), second);
            host.Execute("pad 0 press Y");
            Assert.Equal("Passenger Seat 2", second.transform.parent.name);

            // Holding W for two seconds must drive the car through the snowman, as the log line
            // shows, and past z 4. One second later the garage door must be lowered below 1.5.
            host.Execute("key W down");
            host.Execute("wait 2");
            host.Execute("key W up");
            Assert.True(Play.Logged("MANUAL_DRIVE_SNOWMAN_BROKEN"));
            Assert.True(car.position.z > 4f);
            host.Execute("wait 1");
            Assert.True(door.position.y < 1.5f);
            host.Execute("key A down");
            host.Execute("wait 0.5");
            host.Execute("key A up");
            // eulerAngles.y is reported from 0 to 360, so a turn to the left from a heading near 0
            // reads just under 360.
            Assert.True(car.eulerAngles.y > 180f);
            host.Execute("press E");
            Assert.False(Player.IsDriving);
            // Leaving with E sets the player down within 4 units of the car.
            Assert.True(Vector3.Distance(car.position, Player.transform.position) < 4f);
            host.Execute("wait 6");
            // Six seconds later the snowman has rebuilt, and the log line reports one break and
            // one rebuild.
            Assert.True(Play.Logged("MANUAL_DRIVE_SNOWMAN_REBUILT breakCount=1 rebuildCount=1"));
        }

        [Fact]
        public void ACarBoardsOnlyWithinReachAndBreaksWhatItHitsOnlyAtSpeed()
        {
            GameHost host = GameplayTests.Game();
            // The car takes a rider within 3.5 of its centre: 3.6 away is too far, 3.4 is near enough.
            Put(host, new Vector3(-8.45f, 0.05f, -14f));
            host.Execute("press E");
            Assert.False(Player.IsDriving);
            // Moving 0.2 toward the car turns the 3.6 gap into 3.4.
            Put(host, new Vector3(-8.65f, 0.05f, -14f));
            host.Execute("press E");
            Assert.True(Player.IsDriving);

            NPCSpawner spawner = Object.FindAnyObjectByType<NPCSpawner>();
            NPCWalker walker = spawner.SpawnNPCAt(spawner.npcVisualTemplate, "Crash Test Dummy", new Vector3(-12f, 0.05f, 12f), Quaternion.identity, null);
            // The dummy's walker is disabled so it stands still in the car's path. Two and a half
            // seconds of W hit it at speed and must break it.
            walker.enabled = false;
            host.Execute("key W down");
            host.Execute("wait 2.5");
            host.Execute("key W up");
            Assert.True(walker.IsBroken);

            // Rolling at walking pace into a chicken leaves it whole.
            Rigidbody body = Find("Red Car").GetComponent<Rigidbody>();
            host.Execute("wait 3");
            ChaosChicken chicken = Object.FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None).First();
            // The chicken is made kinematic so it stays where it is placed: 2.6 ahead of the car's
            // origin and 0.5 lower. The car is then given a forward velocity of 1.2, and 30 frames
            // of rolling into the chicken must not break it.
            chicken.GetComponent<Rigidbody>().isKinematic = true;
            chicken.transform.position = Find("Red Car").position + Find("Red Car").forward * 2.6f + Vector3.down * 0.5f;
            body.linearVelocity = Find("Red Car").forward * 1.2f;
            host.Execute("frames 30");
            Assert.False(chicken.IsBroken);
        }

        [Fact]
        public void TheBoatPromptsBoardsDrivesTurnsAndFloats()
        {
            GameHost host = GameplayTests.Game();
            host.Execute("key S down");
            // Holding S for 4.4 seconds from the spawn point walks the player to the boat, where
            // the prompt shows.
            host.Execute("wait 4.4");
            host.Execute("key S up");
            Assert.Contains("Press E to drive the boat", host.Execute("screen"));
            host.Execute("press E");
            DriveableBoat boat = Object.FindAnyObjectByType<DriveableBoat>();
            Assert.True(boat.HasDriver);
            Vector3 start = boat.transform.position;
            host.Execute("key W down");
            host.Execute("wait 1.5");
            // W is held for 1.5 seconds, then D is added for one second. The boat must move over 8
            // units, turn past 20 degrees and spin its propeller through over 500 degrees.
            host.Execute("key D down");
            host.Execute("wait 1");
            host.Execute("key D up");
            host.Execute("key W up");
            Assert.True(Vector3.Distance(start, boat.transform.position) > 8f);
            Assert.True(boat.transform.eulerAngles.y > 20f);
            Assert.True(boat.PropellerDegreesRotated > 500f);
            host.Execute("press E");
            Assert.False(boat.HasDriver);
            // Empty, it floats on well past the water's timeout and is never sent back to its start.
            host.Execute("wait 8");
            // The empty boat stays at a height of -5.35 to one decimal, so it floats rather than
            // sinks.
            Assert.Equal(-5.35f, boat.transform.position.y, 1);
            Assert.True(Vector3.Distance(start, boat.transform.position) > 8f);
        }

        [Fact]
        public void TheGamesOwnBoatAndRunwayChecksPassOnceTheBoatIsDrivenAndThePlaneFlown()
        {
            GameHost host = Play.Start("--scene", "PlayerMovementTest");
            // runOnStart is set before any frame runs, so the boat verifier is armed when the
            // scene starts. The walk and the drive then follow the boat test.
            Object.FindAnyObjectByType<BoatRuntimeVerifier>().runOnStart = true;
            host.Execute("frames 3");
            Play.Click(host, "START GAME");
            host.Execute("key S down");
            host.Execute("wait 4.4");
            host.Execute("key S up");
            host.Execute("press E");
            host.Execute("key W down");
            host.Execute("wait 2.5");
            host.Execute("key W up");
            Assert.True(Play.Logged("BOAT_RUNTIME_VERIFIED"));

            // Play.Start clears settings again. --add puts the floating-island verifier into the
            // new scene, and holding W for two seconds must make it log its success line.
            host = Play.Start("--scene", "PlayerMovementTest", "--add", "FloatingIslandRuntimeVerifier");
            host.Execute("key W down");
            host.Execute("wait 2");
            Assert.True(Play.Logged("FLOATING_ISLAND_RUNTIME_VERIFIED"));
        }

        [Fact]
        public void TheTrolleyRunsBothWaysAndStopsAtTheRailsEnds()
        {
            GameHost host = GameplayTests.Game();
            Put(host, new Vector3(14.5f, 0.05f, 0f));
            // Set down beside the minecart, the player sees the ride prompt.
            Assert.Contains("Press E to ride the minecart", host.Execute("screen"));
            host.Execute("press E");
            DriveableMinecart trolley = Object.FindAnyObjectByType<DriveableMinecart>();
            Assert.True(trolley.HasDriver);
            host.Execute("key W down");
            host.Execute("wait 3");
            host.Execute("key W up");
            // Three seconds of W run the cart to local z 14 and stop it there with speed 0. Five
            // seconds of S bring it to -14, so the rails span 28 local units.
            Assert.Equal(14f, trolley.transform.localPosition.z, 2);
            Assert.Equal(0f, trolley.CurrentSpeed);
            host.Execute("key S down");
            host.Execute("wait 5");
            host.Execute("key S up");
            Assert.Equal(-14f, trolley.transform.localPosition.z, 2);
            host.Execute("press E");
            // After E, neither the cart nor the player is still in driving mode.
            Assert.False(trolley.HasDriver || Player.IsDriving);
        }

        [Fact]
        public void ThePlaneTaxisTakesOffWhereThePilotLooksAndComesDownWithoutPower()
        {
            GameHost host = GameplayTests.Game();
            FlyablePlane plane = Object.FindAnyObjectByType<FlyablePlane>();
            Put(host, new Vector3(79f, 18.25f, 74f));
            Assert.Contains("Press E for the pilot seat", host.Execute("screen"));
            host.Execute("press E");
            Assert.True(plane.HasPilot);
            // The look command tilts the pilot's view before the throttle, so the plane climbs
            // where the player looks.
            host.Execute("look 0 40");
            host.Execute("key W down");
            host.Execute("wait 0.6");
            // After 0.6 seconds of W the plane is still on the ground but has some takeoff
            // progress. After 1.5 seconds more it is airborne above 20.
            Assert.False(plane.IsAirborne);
            Assert.True(plane.TakeoffProgress > 0f);
            host.Execute("wait 1.5");
            Assert.True(plane.IsAirborne && plane.transform.position.y > 20f);
            host.Execute("key W up");
            float top = plane.transform.position.y;
            host.Execute("wait 1");
            // A second after W is released the plane must have dropped more than 1 below its
            // height at release.
            Assert.True(plane.transform.position.y < top - 1f);
            host.Execute("press E");
            Assert.False(plane.HasPilot || Player.IsDriving);
        }

        [Fact]
        public void UnderWaterAPlayerIsSlowedAndBreaksAndRespawnsOnlyAfterFiveSeconds()
        {
            GameHost host = GameplayTests.Game();
            // At y -8 at this spot the player counts as submerged.
            Put(host, new Vector3(0f, -8f, 30f));
            Assert.True(OceanWaterPhysics.IsSubmerged(Player.transform.position));
            host.Execute("key W down");
            host.Execute("wait 1");
            host.Execute("key W up");
            // One second of W moves the player only 1.5 to 3 units along z, which is slower than
            // on land, while y sinks to between -11 and -9.
            Assert.InRange(Player.transform.position.z, 31.5f, 33f);
            Assert.InRange(Player.transform.position.y, -11f, -9f);
            // At about 4.2 seconds under water the player is still whole, and by about 5.2 seconds
            // is broken.
            host.Execute("wait 3.2");
            Assert.False(Player.IsBroken);
            host.Execute("wait 1");
            Assert.True(Player.IsBroken);
            host.Execute("wait 1");
            // A second after the break the player stands within 0.1 of the spawn point (0, 0.05,
            // 0).
            Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, 0f), Player.transform.position) < 0.1f);
        }
    }
}
