/*
 * Tests the interiors walkthrough scene and the snowy island overview camera by sending keys,
 * mouse moves and scrolls to a running game. The walker, its camera and the props are found by
 * object name. They are checked by position, rotation and the hand status lines drawn on screen.
 * Room starts the interiors scene and runs three frames so its objects exist before they are
 * looked up.
 */
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    public class InteriorsTests
    {
        static GameHost Room()
        {
            GameHost host = Play.Start("--scene", "BlockvilleInteriors");
            host.Execute("frames 3");
            return host;
        }

        static Transform Find(string name) => StandInEngine.FindByName(name).transform;

        [Fact]
        public void TheWalkerWalksRunsJumpsSwitchesViewResetsAndFreesTheCursor()
        {
            GameHost host = Room();
            Transform walker = Find("Walker"), view = Find("Walkthrough Camera");
            string screen = host.Execute("screen");
            Assert.Contains("48 different, empty homes", screen);
            Assert.Contains("Left hand: released     Right hand: released", screen);
            // Arrow keys walk like WASD: half a second moves the walker from x = 0 to -2.1.
            host.Execute("key LeftArrow down");
            host.Execute("wait 0.5");
            host.Execute("key LeftArrow up");
            Assert.Equal(-2.1f, walker.position.x, 1);
            // Running with Left Shift covers -2.1 to -5.46, which is 3.36 units in half a second
            // against 2.1 when walking.
            host.Execute("key LeftShift down");
            host.Execute("key A down");
            host.Execute("wait 0.5");
            host.Execute("key A up");
            host.Execute("key LeftShift up");
            Assert.Equal(-5.46f, walker.position.x, 1);
            host.Execute("press Space");
            host.Execute("frames 15");
            Assert.True(walker.position.y > 0.5f);
            // A look of 100 turns the camera to a yaw of 14 degrees.
            host.Execute("look 100 0");
            Assert.Equal(14f, view.eulerAngles.y, 0);
            // V moves the camera to eye height, 1.48 above the walker's origin, and the second V
            // switches back.
            host.Execute("press V");
            Assert.True(Vector3.Distance(view.position, walker.position + Vector3.up * 1.48f) < 0.01f);
            host.Execute("press V");
            host.Execute("press R");
            Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, -4f), walker.position) < 0.1f);
            // Escape unlocks the cursor and shows a hint, and a click in the game view locks it
            // again.
            host.Execute("press Escape");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Contains("Click the game to look around and grab.", host.Execute("screen"));
            host.Execute("click 600 300");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void AHandTakesALightPropCarriesAndDropsItLeavesTheSafeAndSwingsTheDoor()
        {
            GameHost host = Room();
            Transform lamp = Find("Lamp"), safe = Find("Safe");
            host.Execute("key W down");
            host.Execute("wait 1");
            host.Execute("key W up");
            // One second forward brings the lamp within reach; the left button holds it, and
            // backing away carries it past z = -3 and off the floor.
            host.Execute("key Mouse0 down");
            host.Execute("wait 0.5");
            Assert.Contains("Left hand: Reading Lamp", host.Execute("screen"));
            host.Execute("key S down");
            host.Execute("wait 0.5");
            host.Execute("key S up");
            Assert.True(lamp.position.z < -3f && lamp.position.y > 0.8f);
            host.Execute("key Mouse0 up");
            // After release, the lamp drops below y = 0.5 within a second.
            host.Execute("wait 1");
            Assert.True(lamp.position.y < 0.5f);

            host.Execute("key W down");
            host.Execute("wait 0.5");
            host.Execute("key W up");
            Vector3 safeAt = safe.position;
            // The right hand only reaches for the safe, and backing away leaves the safe within
            // 0.05 of where it stood.
            host.Execute("key Mouse1 down");
            host.Execute("wait 0.5");
            Assert.Contains("Right hand: reaching", host.Execute("screen"));
            host.Execute("key S down");
            host.Execute("wait 0.5");
            host.Execute("key S up");
            host.Execute("key Mouse1 up");
            Assert.True(Vector3.Distance(safeAt, safe.position) < 0.05f);

            host.Execute("press R");
            // Looking down by 60, then strafing and walking, brings the left hand to the front
            // door; backing away while holding it swings it past 30 degrees of yaw.
            host.Execute("look 0 60");
            host.Execute("key D down");
            host.Execute("frames 40");
            host.Execute("key D up");
            host.Execute("key W down");
            host.Execute("wait 3");
            host.Execute("key W up");
            host.Execute("key A down");
            host.Execute("frames 28");
            host.Execute("key A up");
            host.Execute("key Mouse0 down");
            host.Execute("wait 0.5");
            Assert.Contains("Left hand: Front Door", host.Execute("screen"));
            host.Execute("key S down");
            host.Execute("wait 1");
            host.Execute("key S up");
            host.Execute("key Mouse0 up");
            Assert.True(Find("Front Door").eulerAngles.y > 30f);
        }

        [Fact]
        public void TheOverviewTurnsRoundTheSnowyIslandWithTheRightButtonAndZoomsWithinLimits()
        {
            GameHost host = Play.Start("--scene", "PlayerMovementTest");
            host.Execute("frames 2");
            Transform overview = Find("Mountain Overview Camera"), island = Find("Snowy Tundra Island");
            // The orbit centre is 85 units above the island's origin.
            Vector3 focus = island.position + Vector3.up * 85f;
            Vector3 before = overview.position;
            // Moving the mouse without holding the right button leaves the camera where it is.
            host.Execute("look 100 0");
            Assert.Equal(before, overview.position);
            host.Execute("key Mouse1 down");
            host.Execute("look 100 0");
            host.Execute("key Mouse1 up");
            Assert.True(Vector3.Distance(before, overview.position) > 10f);
            // Orbiting keeps the camera 245 units from the centre.
            Assert.Equal(245f, Vector3.Distance(focus, overview.position), 1);
            // A large scroll in stops at the nearest distance of 75, and a large scroll out stops
            // at the farthest of 420.
            host.Execute("scroll 100");
            Assert.Equal(75f, Vector3.Distance(focus, overview.position), 1);
            host.Execute("scroll -100");
            Assert.Equal(420f, Vector3.Distance(focus, overview.position), 1);
        }
    }
}
