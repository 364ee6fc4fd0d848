/*
 * Drives the main-menu scene through text commands sent to a GameHost, then checks the drawn
 * screen text, the chaos director's counters and the saved settings. Each test gets a host from
 * Menu, which has already run two frames, so Play.Click can find buttons in the last drawn screen.
 * Menu(restart: true) keeps the settings file that earlier runs wrote, so a value changed in one
 * run can be read back in the next. The chaos tests read counters and checks from the
 * MainMenuChaosDirector in the scene. The input tests send key and mouse commands, advance time
 * with wait or frames, and then read positions by object name.
 */
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    public class MainMenuTests
    {
        /// <summary>
        /// Play.Start deletes the settings file before it starts the host, and Play.Restart keeps
        /// it. The two frames let the menu draw once, because Click takes its buttons from the last
        /// drawn screen and finds none before that.
        /// </summary>
        static GameHost Menu(bool restart = false)
        {
            GameHost host = restart ? Play.Restart("--scene", "BlockvilleMainMenu") : Play.Start("--scene", "BlockvilleMainMenu");
            host.Execute("frames 2");
            return host;
        }

        /// <summary>
        /// The director is looked up again on each access, so after a restart it comes from the
        /// current host's scene.
        /// </summary>
        static MainMenuChaosDirector Director => Object.FindAnyObjectByType<MainMenuChaosDirector>();

        [Fact]
        public void TheTitleScreenShowsTheNameAndTheThreeButtons()
        {
            string screen = Menu().Execute("screen");
            // Each label is matched anywhere in the whole screen text, so their order on screen
            // does not matter.
            foreach (string text in new[] { "BLOCKVILLE", "WELCOME TO THE CHAOS", "PLAY", "OPTIONS", "QUIT", "EVERY VISIT IS DIFFERENT" })
                Assert.Contains(text, screen);
        }

        [Fact]
        public void PlayOpensThePlayMenuWhoseBackClosesItAndWhoseSoloStartsTheGame()
        {
            GameHost host = Menu();
            // Click presses the first button whose text starts with the label and then runs one
            // more frame, so the menu state has changed before the next assert reads it.
            Play.Click(host, "PLAY");
            Assert.True(BlockvilleLanMultiplayer.IsPlayMenuOpen);
            Play.Click(host, "BACK");
            Assert.False(BlockvilleLanMultiplayer.IsPlayMenuOpen);
            Play.Click(host, "OPTIONS");
            Assert.True(Director.OptionsOpen);
            host.Execute("press Escape");
            Play.Click(host, "PLAY");
            Play.Click(host, "SOLO");
            // SOLO loads the gameplay scene. The scene command replies with the scene name
            // followed by a newline.
            Assert.Equal("PlayerMovementTest\n", host.Execute("scene"));
        }

        [Fact]
        public void AnOptionClickedIsSavedAndShownAfterARestart()
        {
            GameHost host = Menu();
            Play.Click(host, "OPTIONS");
            // Options start from defaults because Play.Start cleared the file. One click steps
            // render scale once, and the match includes the padding spaces that line the value up
            // in its column.
            Play.Click(host, "RENDER SCALE");
            Assert.Contains("RENDER SCALE      110%", host.Execute("screen"));
            Play.Click(host, "< BACK");
            Assert.False(Director.OptionsOpen);
            // The new host starts from the saved file, so 110% showing after reopening options
            // proves the value was written out and read back.
            host = Menu(restart: true);
            Play.Click(host, "OPTIONS");
            Assert.Contains("RENDER SCALE      110%", host.Execute("screen"));
        }

        [Fact]
        public void MouseAndControllerLookStepFromTheSavedSettings()
        {
            GameHost host = Menu();
            Play.Click(host, "OPTIONS");
            // Two clicks step mouse look twice and one click steps controller look once from the
            // loaded values, which gives 3.50 and 180.
            Play.Click(host, "MOUSE LOOK");
            Play.Click(host, "MOUSE LOOK");
            Play.Click(host, "CONTROLLER LOOK");
            string screen = host.Execute("screen");
            Assert.Contains("MOUSE LOOK        3.50", screen);
            Assert.Contains("CONTROLLER LOOK   180", screen);
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            GameHost host = Menu();
            Play.Click(host, "QUIT");
            Assert.True(host.Ended);
        }

        [Fact]
        public void ChaosEventsStartAfterTheDelayCrossApartAndLeaveTheFarEdge()
        {
            GameHost host = Menu();
            // After 0.7 seconds no event has begun, so the first event waits longer than that.
            host.Execute("wait 0.7");
            Assert.Equal(0, Director.EventsStarted);
            // Eighty half-second waits cover 40 seconds. At every step at most two events are
            // active, live actors do not overlap and none is inside a wall.
            for (int i = 0; i < 80; i++)
            {
                host.Execute("wait 0.5");
                Assert.InRange(Director.ActiveEventCount, 0, 2);
                Assert.True(Director.LiveActorsAreSeparated());
                Assert.Equal(0, Director.LiveActorWallPenetrations());
            }
            // Over those 40 seconds at least four events must have started, and at least twice an
            // actor must have left by the edge opposite the one it entered from.
            Assert.True(Director.EventsStarted >= 4);
            Assert.True(Director.OppositeEdgeExitCount >= 2);
        }

        [Fact]
        public void TheCapRefusesAThirdEventAndTheRobberRunsAcross()
        {
            GameHost host = Menu();
            // Stopping the director's coroutines keeps its own timed events from starting, so only
            // the three forced starts count. With a cap of two, the third is refused and
            // EventsStarted stays at 2.
            Director.StopAllCoroutines();
            Director.StartEventForTest(0);
            Director.StartEventForTest(1);
            Director.StartEventForTest(2);
            Assert.Equal(2, Director.EventsStarted);
            host.Execute("wait 1");
            // The robber is measured after one second and again after two more. Its x must change
            // by over 10 units, which shows a run across the view rather than a stop.
            float start = Play.Position("Menu Event - Robber").x;
            host.Execute("wait 2");
            Assert.True(Mathf.Abs(Play.Position("Menu Event - Robber").x - start) > 10f);
        }

        [Fact]
        public void VSummonsAChickenThatCrossesAndIsRemoved()
        {
            GameHost host = Menu();
            // The chicken that V calls up is named with the number 1. It must move over 5 units
            // within two seconds, and after 30 more seconds the find command must reply "not
            // found".
            host.Execute("press V");
            Vector3 start = Play.Position("Menu Event - V-Key Chicken 1");
            host.Execute("wait 2");
            Assert.True(Vector3.Distance(start, Play.Position("Menu Event - V-Key Chicken 1")) > 5f);
            host.Execute("wait 30");
            Assert.Contains("not found", host.Execute("find Menu Event - V-Key Chicken 1"));
        }

        [Fact]
        public void TheGoldenChickenWalksJumpsAndGoesBackToTheCentre()
        {
            GameHost host = Menu();
            host.Execute("press G");
            Vector3 centre = Play.Position("Menu Event - Golden Chicken");
            // Holding D for one second must carry the golden chicken more than 3 units along +x
            // from where G placed it.
            host.Execute("key D down");
            host.Execute("wait 1");
            host.Execute("key D up");
            Assert.True(Play.Position("Menu Event - Golden Chicken").x > centre.x + 3f);
            host.Execute("press Space");
            // Eight frames after Space it must be above 0.4, which is mid-jump. A second later it
            // must be back on the ground, with y equal to 0 to two decimals.
            host.Execute("frames 8");
            Assert.True(Play.Position("Menu Event - Golden Chicken").y > 0.4f);
            host.Execute("wait 1");
            Assert.Equal(0f, Play.Position("Menu Event - Golden Chicken").y, 2);
            // A second G press must put the chicken back at the same position the first press gave
            // it.
            host.Execute("press G");
            Assert.Equal(centre, Play.Position("Menu Event - Golden Chicken"));
        }

        [Fact]
        public void TheMouseDragsAChickenAndSwingsTheDoorButNotFromAButton()
        {
            GameHost host = Menu();
            host.Execute("press G");
            Vector3 chicken = Play.Position("Menu Event - Golden Chicken");
            // The press lands 0.4 above the chicken's origin, converted into pixels counted from
            // the top of the screen, which is the form the mouse command takes.
            host.Execute("mouse " + Play.ScreenPoint(chicken + Vector3.up * 0.4f));
            host.Execute("key Mouse0 down");
            host.Execute("frames 1");
            // After one frame with the button down, moving the mouse up the screen must lift the
            // held chicken above 3 within three frames.
            host.Execute("mouse 700 250");
            host.Execute("frames 3");
            Assert.True(Play.Position("Menu Event - Golden Chicken").y > 3f);
            // Scrolling 2 while the chicken is held must push it more than 3 units further along
            // +z.
            host.Execute("scroll 2");
            Assert.True(Play.Position("Menu Event - Golden Chicken").z > chicken.z + 3f);
            host.Execute("key Mouse0 up");
            // Two seconds after release the chicken must have fallen back to the ground.
            host.Execute("wait 2");
            Assert.Equal(0f, Play.Position("Menu Event - Golden Chicken").y, 2);

            Transform door = StandInEngine.FindByName("Menu Door").transform;
            // The door is gripped 0.4 along its right axis from its pivot and dragged for a
            // second. Its rotation must then differ from a 90-degree yaw by over 15 degrees.
            host.Execute("mouse " + Play.ScreenPoint(door.position + door.right * 0.4f));
            host.Execute("key Mouse0 down");
            host.Execute("frames 1");
            host.Execute("mouse 560 335");
            host.Execute("wait 1");
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), door.rotation) > 15f);
            host.Execute("key Mouse0 up");
            host.Execute("frames 1");

            // The chicken stands where the PLAY button's right edge meets the ground: a press just
            // inside the button must not pick it, a press just outside does.
            ScreenItem play = StandInEngine.LastScreen[2];
            // The screen item at index 2 is asserted to be PLAY before its rectangle is used, so a
            // change in item order fails here.
            Assert.Equal("PLAY", play.Text);
            // Rect y counts from the top, while ScreenPointToRay counts from the bottom, so y is
            // flipped through Screen.height.
            Ray ray = Object.FindAnyObjectByType<Camera>().ScreenPointToRay(new Vector3(play.Rect.xMax, Screen.height - play.Rect.center.y, 0f));
            // The distance -origin.y / direction.y puts the point where the ray meets the ground
            // plane y = 0. For example, an origin at height 10 with direction y of -0.5 gives a
            // distance of 20 along the ray.
            StandInEngine.FindByName("Menu Event - Golden Chicken").transform.position = ray.GetPoint(-ray.origin.y / ray.direction.y);
            host.Execute("mouse " + (play.Rect.xMax - 2f) + " " + play.Rect.center.y);
            host.Execute("key Mouse0 down");
            host.Execute("frames 1");
            // Two pixels inside the button, the press must not start a background drag, even
            // though the chicken lies under the cursor.
            Assert.False(Director.IsMouseDraggingBackground);
            // Let go off the button, so PLAY is not clicked.
            host.Execute("mouse " + (play.Rect.xMax + 2f) + " " + play.Rect.center.y);
            host.Execute("key Mouse0 up");
            host.Execute("frames 1");
            host.Execute("key Mouse0 down");
            host.Execute("frames 1");
            // After a release away from the button, a new press two pixels outside it starts the
            // drag.
            Assert.True(Director.IsMouseDraggingBackground);
        }
    }
}
