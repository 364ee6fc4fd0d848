/*
 * Drives the running game through text commands to check in-game chat and its capital-letter
 * codes, and the pause menu with its options, key bindings and character change. It also checks a
 * second player joining on a gamepad. Each test builds a fresh game through GameplayTests.Game or
 * Paused, then asserts on the text the "screen" command returns and on component state. Player,
 * Chat and Pause look their objects up again on every access, so they follow whichever game or
 * scene the latest start or restart opened. Say is also used by the network tests to post codes.
 */
using Blockville.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Blockville.Tests
{
    public class ChatPauseSplitTests
    {
        static PlayerMovementTest Player => GameplayTests.Player;
        /// <summary>
        /// Chat hangs off the current player object, so it is found again for each new game.
        /// </summary>
        static PrivatePlayerChat Chat => Player.GetComponent<PrivatePlayerChat>();
        static BlockyPauseMenu Pause => Object.FindAnyObjectByType<BlockyPauseMenu>();

        /// <summary>A game with the pause menu open.</summary>
        static GameHost Paused()
        {
            GameHost host = GameplayTests.Game();
            // Two frames after Escape let the menu build before a test reads the screen or clicks
            // its items.
            host.Execute("press Escape");
            host.Execute("frames 2");
            return host;
        }

        /// <summary>
        /// T opens the chat draft, the text is typed into it and Return sends it, so one call posts
        /// one message or one code.
        /// </summary>
        internal static void Say(GameHost host, string text)
        {
            host.Execute("press T");
            host.Execute("type " + text);
            host.Execute("press Return");
        }

        [Fact]
        public void ChatOpensShowsTheDraftSendsToTheHistoryAndCancels()
        {
            GameHost host = GameplayTests.Game();
            host.Execute("press T");
            Assert.True(Chat.IsOpen);
            host.Execute("type hello blockville");
            // The open draft is drawn on screen with a "> " prefix before it is sent.
            Assert.Contains("> hello blockville", host.Execute("screen"));
            host.Execute("press Return");
            Assert.False(Chat.IsOpen);
            Assert.Contains("Player 1: hello blockville", host.Execute("screen"));
            host.Execute("press T");
            host.Execute("type never sent");
            // Escape while chat is open closes only the chat: the draft is dropped and the pause
            // menu stays shut.
            host.Execute("press Escape");
            Assert.False(Chat.IsOpen);
            Assert.False(Pause.IsPaused);
            Assert.DoesNotContain("never sent", host.Execute("screen"));
            // Return on an empty draft closes chat without posting anything.
            host.Execute("press T");
            host.Execute("press Return");
            Assert.False(Chat.IsOpen);
        }

        [Fact]
        public void CodesGiveTheGhostAndTheDummyTheirPowersAndMatchOnlyInCapitals()
        {
            GameHost host = GameplayTests.Game();
            // The lower-case form is posted as plain chat and grants nothing; only the capital
            // form turns on flying.
            Say(host, "blockville.dev.ghost");
            Assert.False(Player.IsFlying);
            Assert.Contains("Player 1: blockville.dev.ghost", host.Execute("screen"));
            Say(host, "BLOCKVILLE.DEV.GHOST");
            Assert.True(Player.IsFlying);
            // Turning the view by -300 faces the player along negative x, so two seconds of flying
            // carry it past x = -9.
            host.Execute("look -300 0");
            host.Execute("key W down");
            host.Execute("wait 2");
            host.Execute("key W up");
            Assert.True(Player.transform.position.x < -9f);

            // R puts the player back at the start before the next code.
            host.Execute("press R");
            Say(host, "BLOCKVILLE.DEV.DUMMY");
            Assert.Equal("Crash Test Dummy Visual", Player.visual.name);
            host.Execute("look 300 0");
            host.Execute("wait 0.3");
            host.Execute("key W down");
            // Left Shift held with W runs, and half a second of it must carry the dummy more than
            // 5 units along z.
            host.Execute("key LeftShift down");
            host.Execute("wait 0.5");
            host.Execute("key W up");
            host.Execute("key LeftShift up");
            Assert.True(Player.transform.position.z > 5f);
        }

        [Fact]
        public void SyrelorTravelsBySingleWordsAndCynetraOnlyByTheFullPhrase()
        {
            GameHost host = GameplayTests.Game();
            // Without either travel character, a travel word is refused with a local message and
            // the player does not move.
            Say(host, "SNOW");
            Assert.Equal("Travel commands require Syrelor or Cynetra.", Chat.LastLocalMessage);
            Say(host, "BLOCKVILLE.DEV.SYRELOR");
            Assert.Equal("Syrelor Visual", Player.visual.name);
            // With the teleport character, one Left Shift press blinks forward to z ≈ 4.25.
            host.Execute("press LeftShift");
            Assert.Equal(4.25f, Player.transform.position.z, 1);
            // Single words match in any case, and a multi-word name works too; each must land
            // within 0.2 of its place after a one-second wait.
            foreach ((string word, Vector3 place) in new[] { ("snow", new Vector3(-75f, 2.5f, 0f)), ("NEIGHBORHOOD", new Vector3(45f, 2.5f, 0f)), ("Farm & Forest", new Vector3(0f, 4f, -102f)), ("MAIN", new Vector3(0f, 0f, -8f)) })
            {
                Say(host, word);
                host.Execute("wait 1");
                Assert.True(Vector3.Distance(place, Player.transform.position) < 0.2f, word + " " + Player.transform.position);
            }
            Say(host, "BLOCKVILLE.DEV.CYNETRA");
            // Cynetra ignores bare words and needs the TRAVEL TO phrase, which, unlike the codes,
            // also matches in lower case.
            Say(host, "SNOW");
            Assert.Equal("Cynetra must say TRAVEL TO followed by a destination.", Chat.LastLocalMessage);
            Say(host, "TRAVEL TO CITY");
            // A known destination that is not open yet answers with a coming-soon message.
            Assert.Equal("CITY is coming soon.", Chat.LastLocalMessage);
            Say(host, "travel to snow");
            Assert.Equal("Travelled to SNOW.", Chat.LastLocalMessage);
        }

        [Fact]
        public void EscapePausesAndTheMenuAnswersKeysAndTheMouse()
        {
            GameHost host = Paused();
            // Pausing sets a static input lock and stops time with timeScale 0.
            Assert.True(BlockyPauseMenu.GameplayInputLocked);
            Assert.Equal(0f, Time.timeScale);
            string screen = host.Execute("screen");
            foreach (string item in new[] { "RESUME", "OPTIONS", "EXIT TO MAIN MENU", "CHANGE CHARACTER", "KEY BINDINGS" })
                Assert.Contains(item, screen);
            // Selection starts on RESUME, so one DownArrow moves it to OPTIONS and Return opens
            // that page.
            host.Execute("press DownArrow");
            host.Execute("press Return");
            Assert.Equal("Options", Pause.CurrentPageName);
            // Escape on a sub page goes back to the main page instead of resuming.
            host.Execute("press Escape");
            Assert.Equal("Main", Pause.CurrentPageName);
            Play.Click(host, "RESUME");
            Assert.False(Pause.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            // Escape toggles the menu: two frames after it opens, a second Escape closes it again.
            host.Execute("press Escape");
            host.Execute("frames 2");
            host.Execute("press Escape");
            Assert.False(Pause.IsPaused);
        }

        [Fact]
        public void EveryOptionStepsAndIsKeptForTheMainMenu()
        {
            GameHost host = Paused();
            Play.Click(host, "OPTIONS");
            // Labels are read before any change, so each still holds its starting value; false is
            // passed through as is.
            string[] before = BlockyPauseMenu.GetSharedOptionLabels(Player, false);
            // A click steps a setting up; one already at its top (full volume) steps down with Left.
            foreach (string label in before)
            {
                // The first 12 characters name the setting without its value, e.g. "CAMERA FOV  "
                // from "CAMERA FOV        75", so the click still finds the line after its value
                // changes; a label shorter than 12 characters would make Substring throw.
                Play.Click(host, label.Substring(0, 12));
                // If the label followed by a newline is still on screen, the value did not change.
                if (host.Execute("screen").Contains(label + "\n")) host.Execute("press LeftArrow");
                Assert.DoesNotContain(label + "\n", host.Execute("screen"));
            }
            // A single upward step of the field of view must reach 75.
            Assert.Contains("CAMERA FOV        75", host.Execute("screen"));
            // Restarting into the main menu shows the value was stored and is read back by the
            // main menu's own options page.
            host = Play.Restart("--scene", "BlockvilleMainMenu");
            host.Execute("frames 2");
            Play.Click(host, "OPTIONS");
            Assert.Contains("CAMERA FOV        75", host.Execute("screen"));
        }

        [Fact]
        public void ARebindingActsInPlayAndResetBringsSpaceBack()
        {
            GameHost host = Paused();
            Play.Click(host, "KEY BINDINGS");
            // Clicking a binding arms it to take the next key pressed.
            Play.Click(host, "JUMP  :  SPACE");
            Assert.Contains("[ PRESS KEY ]", host.Execute("screen"));
            host.Execute("press J");
            Assert.Contains("JUMP  :  J", host.Execute("screen"));
            // The first Escape leaves the bindings page and the second resumes play.
            host.Execute("press Escape");
            host.Execute("press Escape");
            Assert.False(Pause.IsPaused);
            // Once Jump is bound to J, Space no longer jumps.
            host.Execute("press Space");
            Assert.Equal(0f, Player.transform.position.y, 1);
            host.Execute("press J");
            host.Execute("frames 5");
            Assert.True(Player.transform.position.y > 0.5f);
            // The wait lets the jump land before the menu opens again.
            host.Execute("wait 1");
            host.Execute("press Escape");
            host.Execute("frames 2");
            Play.Click(host, "KEY BINDINGS");
            Play.Click(host, "RESET DEFAULTS");
            Assert.Contains("JUMP  :  SPACE", host.Execute("screen"));
            // Reset restores the stored binding as well as the label shown.
            Assert.Equal(KeyCode.Space, BlockvilleInputBindings.Get(BlockvilleInputBindings.Action.Jump));
        }

        [Fact]
        public void ChangeCharacterAndExitToTheMainMenu()
        {
            GameHost host = Paused();
            Play.Click(host, "CHANGE CHARACTER");
            // A character chosen from the pause menu takes effect at once, as the visual's name
            // shows.
            Play.Click(host, "Night Glider");
            Assert.Equal("Batman Visual", Player.visual.name);
            host.Execute("press Escape");
            Play.Click(host, "EXIT TO MAIN MENU");
            Assert.Equal("BlockvilleMainMenu\n", host.Execute("scene"));
            // Leaving for the main menu must clear the static input lock.
            Assert.False(BlockyPauseMenu.GameplayInputLocked);
        }

        [Fact]
        public void APadJoinsAsPlayerTwoPlaysOnHalfTheScreenAndOwnsItsPause()
        {
            GameHost host = GameplayTests.Game();
            host.Execute("pad add");
            // The first A from a new pad joins it and opens a character choice for player two.
            host.Execute("pad 0 press A");
            Assert.Contains("PLAYER 2 — CHOOSE YOUR CHARACTER", host.Execute("screen"));
            PlayerMovementTest second = StandInEngine.FindByName("Controller Player 2").GetComponent<PlayerMovementTest>();
            // Player two's camera takes the right half of the screen: x from 0.5, width 0.5, full
            // height.
            Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), second.GetComponentInChildren<Camera>().rect);
            host.Execute("frames 3");
            // Three frames later a second A starts play with the character on offer.
            host.Execute("pad 0 press A");
            host.Execute("wait 0.5");
            Vector3 start = second.transform.position;
            // Full forward on the left stick for one second must move player two more than 4
            // units; A then makes it jump.
            host.Execute("pad 0 stick left 0 1");
            host.Execute("wait 1");
            host.Execute("pad 0 stick left 0 0");
            Assert.True(Vector3.Distance(start, second.transform.position) > 4f);
            host.Execute("pad 0 press A");
            host.Execute("frames 5");
            Assert.True(second.transform.position.y > 0.5f);
            host.Execute("wait 1");

            // Start opens a pause menu headed with the pad's player.
            host.Execute("pad 0 press Start");
            host.Execute("frames 2");
            Assert.Contains("CONTROLLER PLAYER 2", host.Execute("screen"));
            // Escape from the keyboard leaves that pause open; only the pad's Start closes it.
            host.Execute("press Escape");
            Assert.True(Pause.IsPaused);
            host.Execute("pad 0 press Start");
            Assert.False(Pause.IsPaused);
        }

        [Fact]
        public void DpadRightThatBrowsesAPadPlayersChoiceOpensNoChat()
        {
            GameHost host = GameplayTests.Game();
            host.Execute("pad add");
            host.Execute("pad 0 press A");
            host.Execute("frames 3");
            // Right on the D-pad browses player two's choice and A confirms it; neither may open
            // that player's chat.
            host.Execute("pad 0 press Right");
            host.Execute("pad 0 press A");
            Assert.False(StandInEngine.FindByName("Controller Player 2").GetComponent<PrivatePlayerChat>().IsOpen);
        }

        [Fact]
        public void APadTakesNoJoinWhileThePauseMenuIsOpen()
        {
            GameHost host = Paused();
            host.Execute("pad add");
            // While paused, A from a new pad must neither create player two nor start time again.
            host.Execute("pad 0 press A");
            host.Execute("frames 3");
            host.Execute("pad 0 press A");
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("not found", host.Execute("find Controller Player 2"));
        }

        [Fact]
        public void ThePlayerOneGamepadOptionGivesPlayerOneTheFirstFreePad()
        {
            GameHost host = GameplayTests.Game();
            host.Execute("pad add");
            Assert.Null(Player.AssignedGamepad);
            // Stepping this shared option once gives player one the first pad in Gamepad.all, and
            // stepping it again clears the assignment; one frame runs after each step before the
            // check.
            BlockyPauseMenu.AdjustSharedOption(11, 1, Player);
            host.Execute("frames 1");
            Assert.Same(Gamepad.all[0], Player.AssignedGamepad);
            BlockyPauseMenu.AdjustSharedOption(11, 1, Player);
            host.Execute("frames 1");
            Assert.Null(Player.AssignedGamepad);
        }
    }
}
