/*
 * Covers single-player movement and abilities in the movement test scene by sending input commands
 * to a running game and checking transforms and player flags. Game is the common entry point: it
 * starts the scene, leaves the character menu with START GAME and puts an ability-free character
 * on the player, so tests begin at the start position with time running. Become switches
 * characters partway through a test through the selection menu, and JoinPad adds a gamepad player.
 * These helpers and Player are shared with the other test classes. Asserted positions are world
 * coordinates of this scene's start, step, wall and box.
 */
using System;
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    public class GameplayTests
    {
        /// <summary>
        /// Looked up by name on each access, so it stays valid after a restart.
        /// </summary>
        internal static PlayerMovementTest Player => StandInEngine.FindByName("Player").GetComponent<PlayerMovementTest>();

        /// <summary>Opens the gameplay scene, starts play and puts a character with no ability on the player.</summary>
        internal static GameHost Game()
        {
            GameHost host = Play.Start("--scene", "PlayerMovementTest");
            host.Execute("frames 3");
            // The game starts paused on character choice, and START GAME resumes it before any
            // movement.
            Play.Click(host, "START GAME");
            Become(host, "Tessa");
            // A short wait lets the new character settle on the ground.
            host.Execute("wait 0.3");
            return host;
        }

        /// <summary>A pad joins with A and starts with the character offered; the new player comes back.</summary>
        internal static PlayerMovementTest JoinPad(GameHost host)
        {
            host.Execute("pad add");
            // The first A joins and opens the choice, three frames let it appear, and the second A
            // accepts the character offered.
            host.Execute("pad 0 press A");
            host.Execute("frames 3");
            host.Execute("pad 0 press A");
            return StandInEngine.FindByName("Controller Player 2").GetComponent<PlayerMovementTest>();
        }

        /// <summary>Puts a character on the player through the selection menu's own apply.</summary>
        internal static void Become(GameHost host, string character)
        {
            CharacterSelectionMenu menu = UnityEngine.Object.FindAnyObjectByType<CharacterSelectionMenu>();
            // Array.FindIndex gives -1 for a display name that is not among the menu's options,
            // and that -1 is passed on to ApplyCharacter as it is; the apply must report success.
            Assert.True(menu.ApplyCharacter(Player, Array.FindIndex(menu.options, option => option.displayName == character)));
            // Two frames let the new visual and abilities take hold.
            host.Execute("frames 2");
        }

        [Fact]
        public void TheGameWaitsPausedForTheChoiceAndRemembersIt()
        {
            GameHost host = Play.Start("--scene", "PlayerMovementTest");
            host.Execute("frames 3");
            Assert.Contains("PLAYER 1 — CHOOSE YOUR CHARACTER", host.Execute("screen"));
            // Time is frozen while choosing, so holding W moves nothing.
            Assert.Equal(0f, Time.timeScale);
            host.Execute("key W down");
            host.Execute("wait 1");
            host.Execute("key W up");
            Assert.Equal(0f, Player.transform.position.z, 2);
            // Clicking a character puts its visual on at once, before the game starts.
            Play.Click(host, "Nora");
            Assert.Equal("Nora Visual", Player.visual.name);
            Play.Click(host, "NEXT >");
            Assert.Contains("Page 2 / 2", host.Execute("screen"));
            Play.Click(host, "START GAME");
            Assert.Equal(1f, Time.timeScale);
            string chosen = Player.visual.name;
            // The restart shows the choice is stored: the same visual returns without choosing
            // again.
            host = Play.Restart("--scene", "PlayerMovementTest");
            host.Execute("frames 3");
            Assert.Equal(chosen, Player.visual.name);
        }

        [Fact]
        public void ThePlayerWalksWhereTheCameraLooksJumpsOntoTheStepAndStopsAtTheWall()
        {
            GameHost host = Game();
            host.Execute("key W down");
            host.Execute("wait 1");
            // One second of W from z = 0 ends between 5.5 and 6.2, short of the step.
            Assert.InRange(Player.transform.position.z, 5.5f, 6.2f);
            host.Execute("press Space");
            // A jump while W is still held carries the player up onto the step, whose top is at y
            // = 0.4.
            host.Execute("frames 20");
            host.Execute("key W up");
            host.Execute("wait 0.5");
            Assert.InRange(Player.transform.position.z, 6.5f, 9.5f);
            Assert.Equal(0.4f, Player.transform.position.y, 1);
            host.Execute("press R");
            // Turning by -300 faces negative x; two seconds of walking stop at the wall at x =
            // -7.1 with z unchanged.
            host.Execute("look -300 0");
            host.Execute("key W down");
            host.Execute("wait 2");
            host.Execute("key W up");
            Assert.Equal(-7.1f, Player.transform.position.x, 1);
            Assert.Equal(0f, Player.transform.position.z, 1);
        }

        [Fact]
        public void HandsCarryAndThrowTheBoxHangFromTheWallAndSwingTheDoor()
        {
            GameHost host = Game();
            Transform box = StandInEngine.FindByName("Light Box").transform;
            // Turning by 300 faces the box, and 30 frames of W reach it.
            host.Execute("look 300 0");
            host.Execute("key W down");
            host.Execute("frames 30");
            host.Execute("key W up");
            host.Execute("key Mouse0 down");
            host.Execute("frames 3");
            // While held, the box is parented to a grip object; strafing with A while holding and
            // then releasing throws it.
            Assert.EndsWith("Grip", box.parent.name);
            host.Execute("key A down");
            host.Execute("wait 0.5");
            host.Execute("key A up");
            host.Execute("key Mouse0 up");
            host.Execute("frames 2");
            // Once released, the box goes back under the platform and falls within a second.
            Assert.Equal("Green Movement Test Platform", box.parent.name);
            Vector3 thrown = box.position;
            host.Execute("wait 1");
            Assert.True(box.position.y < thrown.y - 0.2f);

            host.Execute("press R");
            // Turning by -600 faces the wall; holding the right button hangs from it, lifting the
            // player above 0.5, and letting go drops it back to the ground.
            host.Execute("look -600 0");
            host.Execute("key W down");
            host.Execute("wait 2");
            host.Execute("key W up");
            host.Execute("key Mouse1 down");
            host.Execute("wait 1");
            Assert.True(Player.transform.position.y > 0.5f);
            host.Execute("key Mouse1 up");
            host.Execute("wait 1");
            Assert.Equal(0f, Player.transform.position.y, 1);

            host.Execute("press R");
            host.Execute("look -300 0");
            // Forty frames of strafing and one second forward bring the player to the door, which
            // the left hand then drags round while the view turns and the player strafes.
            host.Execute("key D down");
            host.Execute("frames 40");
            host.Execute("key D up");
            host.Execute("key W down");
            host.Execute("wait 1");
            host.Execute("key W up");
            Transform door = StandInEngine.FindByName("Start Door").transform;
            host.Execute("key Mouse0 down");
            host.Execute("frames 2");
            host.Execute("look 150 0");
            host.Execute("key A down");
            host.Execute("wait 1");
            host.Execute("key A up");
            host.Execute("key Mouse0 up");
            // The door counts as swung once it is turned more than 30 degrees from its rest.
            Assert.True(Quaternion.Angle(Quaternion.identity, door.rotation) > 30f);
        }

        [Fact]
        public void BreakingScattersTheSixPartsWhichRebuildAndRRespawns()
        {
            GameHost host = Game();
            host.Execute("key W down");
            host.Execute("wait 0.5");
            host.Execute("key W up");
            // The six parts are captured before breaking, so the same objects can be checked after
            // they scatter and rebuild.
            Transform[] parts = Array.ConvertAll(new[] { "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg" }, part => Player.visual.Find(part));
            host.Execute("press B");
            host.Execute("frames 30");
            Assert.True(Player.IsBroken);
            // Broken parts leave the player's hierarchy, and five seconds later each is back under
            // the visual.
            foreach (Transform part in parts) Assert.False(part.IsChildOf(Player.transform));
            host.Execute("wait 5");
            Assert.False(Player.IsBroken);
            foreach (Transform part in parts) Assert.True(part.parent == Player.visual);
            host.Execute("press R");
            // R puts the player back at (0, 0.05, 0).
            Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, 0f), Player.transform.position) < 0.1f);
        }

        [Theory]
        [InlineData(5.4f, false)]
        [InlineData(5.7f, true)]
        public void OnlyAFallOfFiveAndAHalfOrMoreBreaksThePlayer(float height, bool breaks)
        {
            GameHost host = Game();
            CharacterController controller = Player.GetComponent<CharacterController>();
            // The CharacterController is switched off while the position is set, because an
            // enabled controller can undo a direct transform move.
            controller.enabled = false;
            Player.transform.position = new Vector3(0f, height, 0f);
            controller.enabled = true;
            // 1.5 seconds covers the fall; the cases 5.4 and 5.7 sit on either side of the 5.5
            // break height.
            host.Execute("wait 1.5");
            Assert.Equal(breaks, Player.IsBroken);
        }

        [Fact]
        public void WebsAndTheZombieHuntFollowTheCharacter()
        {
            GameHost host = Game();
            // The web character's left button attaches the right-hand web to whatever it faces.
            Become(host, "Spider-Man");
            host.Execute("look -300 0");
            host.Execute("key Mouse0 down");
            host.Execute("frames 3");
            Assert.True(Player.RightWebAttached);
            // A swing's momentum ends with its last web, so a later web starts from standing still.
            host.Execute("key D down");
            host.Execute("wait 1");
            host.Execute("key D up");
            host.Execute("key Mouse0 up");
            host.Execute("wait 0.5");
            host.Execute("key Mouse0 down");
            host.Execute("frames 2");
            // The new web must hold the player nearly still, under 0.2 over 10 frames.
            Vector3 still = Player.transform.position;
            host.Execute("frames 10");
            Assert.True(Vector3.Distance(still, Player.transform.position) < 0.2f);
            host.Execute("key Mouse0 up");
            // For the grappling character, the right button shows the hook and a black cable.
            Become(host, "Batman");
            host.Execute("key Mouse1 down");
            host.Execute("frames 3");
            Assert.True(Player.BatmanHookVisible && Player.BatmanCableIsBlack);
            host.Execute("key Mouse1 up");

            Become(host, "Zombie");
            // The zombie's hunt starts by itself within 2.5 seconds and then moves the player more
            // than 2 units in one second.
            host.Execute("wait 2.5");
            Assert.True(Player.ZombieHuntActive);
            Vector3 before = Player.transform.position;
            host.Execute("wait 1");
            Assert.True(Vector3.Distance(before, Player.transform.position) > 2f);
        }

        [Fact]
        public void TheJetpackRisesWhileSpaceIsHeldUntilItsSevenSecondsOfFuelRunOut()
        {
            GameHost host = Game();
            Become(host, "Mandalorian");
            host.Execute("key Space down");
            // After two seconds of holding Space, the jetpack is on and visible and the player is
            // above y = 10.
            host.Execute("wait 2");
            Assert.True(Player.JetpackActive && Player.JetpackVisualActive);
            Assert.True(Player.transform.position.y > 10f);
            // 2 + 5.2 = 7.2 seconds passes the seven seconds of fuel, so the jetpack stops and the
            // player falls.
            host.Execute("wait 5.2");
            Assert.False(Player.JetpackActive);
            float top = Player.transform.position.y;
            host.Execute("wait 1");
            Assert.True(Player.transform.position.y < top);
        }

        [Fact]
        public void SyrelorBlinksThroughAWall()
        {
            GameHost host = Game();
            Become(host, "Syrelor");
            // Teleport is switched on directly, before the walk.
            Player.SetSyrelorTeleportEnabled(true);
            host.Execute("look -300 0");
            host.Execute("key W down");
            host.Execute("wait 2");
            host.Execute("key W up");
            Assert.Equal(-7.1f, Player.transform.position.x, 1);
            // Blocked at the wall at x = -7.1, one Left Shift press must land past x = -8.5 on the
            // wall's far side.
            host.Execute("press LeftShift");
            Assert.True(Player.transform.position.x < -8.5f);
        }

        [Fact]
        public void FallingOffTheIslandsRespawnsAtTheStart()
        {
            GameHost host = Game();
            // Turning by -150 and walking for six seconds goes over the edge to below y = -1;
            // within eight more seconds the player is back at the start.
            host.Execute("look -150 0");
            host.Execute("key W down");
            host.Execute("wait 6");
            host.Execute("key W up");
            Assert.True(Player.transform.position.y < -1f);
            host.Execute("wait 8");
            Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, 0f), Player.transform.position) < 0.1f);
        }
    }
}
