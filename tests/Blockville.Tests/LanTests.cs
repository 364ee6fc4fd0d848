/*
 * Runs network play over loopback between this in-process game and either a second game process or
 * a raw TCP client. SecondGame starts the host program under dotnet with its own preferences file
 * carrying the port. It feeds that program commands on standard input and reads its printed
 * answers. Its Sync uses a name no object has as a marker to know that every earlier command has
 * run. Both advances the two games in five-frame steps so their sessions move together, and
 * RawPeer speaks the line protocol directly so a test can check the host's claim, free, spawn
 * numbering and disconnect handling message by message. Each test first takes a free port, where
 * host and joiner meet.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Blockville.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Blockville.Tests
{
    /// <summary>A second game on this machine: the host program in its own process, driven by typed commands.</summary>
    sealed class SecondGame : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Standard output lines arrive on a reader thread, hence a concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<string> output = new ConcurrentQueue<string>();
        public readonly string Log = "";

        public SecondGame(int port, params string[] args)
        {
            // Each process gets its own temp preferences file, named with a new GUID and holding
            // the LAN port as one tab-separated key and value; its path reaches the child through
            // BLOCKVILLE_PLAYERPREFS.
            string prefs = Path.Combine(Path.GetTempPath(), "blockville-peer-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(prefs, "Blockville.LanPort\t" + port + "\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // The child runs the same host assembly as this test, loaded by dotnet from its file
            // path.
            start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["BLOCKVILLE_PLAYERPREFS"] = prefs;
            process = Process.Start(start);
            // A null Data marks the end of the stream and is skipped.
            process.OutputDataReceived += (sender, line) => { if (line.Data != null) output.Enqueue(line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Commands go to the child's standard input and run in the order sent.
        /// </summary>
        public void Send(string command) => process.StandardInput.WriteLine(command);

        /// <summary>Waits until the game has run every command sent so far.</summary>
        public void Sync()
        {
            // Finding a name no object has makes the game print "sync-marker not found" after all
            // earlier commands, so seeing that line means the queue has drained.
            Send("find sync-marker");
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(60))
            {
                if (output.Contains("sync-marker not found"))
                {
                    // Lines printed before the marker move into Seen so tests can search the
                    // answers to their own find commands; the marker itself is then dropped.
                    while (output.TryPeek(out string first) && first != "sync-marker not found") { output.TryDequeue(out first); Seen.Append(first).Append('\n'); }
                    output.TryDequeue(out _);
                    return;
                }
                // Polls every 10 ms for up to 60 seconds, then gives up with a TimeoutException.
                System.Threading.Thread.Sleep(10);
            }
            throw new TimeoutException("the second game did not answer");
        }

        /// <summary>
        /// Holds all output taken by Sync, in order, for the life of the process.
        /// </summary>
        public readonly StringBuilder Seen = new StringBuilder();

        public void Dispose()
        {
            // Writing quit can throw IOException if the child has already exited; the child then
            // gets five seconds to end before it is killed.
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill();
        }
    }

    public class LanTests
    {
        static int FreePort()
        {
            // Port 0 asks the system for any free loopback port, and the listener is stopped so
            // the game can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static PlayerMovementTest Player => GameplayTests.Player;

        /// <summary>This game hosts from the play menu and starts play.</summary>
        static GameHost Host(int port)
        {
            GameHost host = Play.Start("--scene", "BlockvilleMainMenu");
            // The port is stored before PLAY is clicked, so HOST listens on it.
            PlayerPrefs.SetInt("Blockville.LanPort", port);
            host.Execute("frames 2");
            Play.Click(host, "PLAY");
            Play.Click(host, "HOST");
            host.Execute("frames 3");
            Play.Click(host, "START GAME");
            return host;
        }

        /// <summary>Runs both games side by side for a while.</summary>
        static void Both(GameHost host, SecondGame peer, int frames)
        {
            // Counts up in fives, so 20 frames take four rounds and a count that is not a multiple
            // of five rounds up: 7 gives 10 frames.
            for (int i = 0; i < frames; i += 5)
            {
                // The peer's command is queued before the host runs so both advance together, and
                // Sync holds the loop until the peer has finished its five frames.
                peer.Send("frames 5");
                host.Execute("frames 5");
                peer.Sync();
            }
        }

        static SecondGame Joiner(int port)
        {
            SecondGame peer = new SecondGame(port, "--scene", "BlockvilleMainMenu");
            peer.Send("frames 2");
            // Clicks at fixed screen coordinates walk the peer's main menu through to joining, and
            // Sync returns once all of them have run.
            peer.Send("click 154 513");
            peer.Send("frames 1");
            peer.Send("click 640 410");
            peer.Send("frames 4");
            peer.Send("click 900 631");
            peer.Sync();
            return peer;
        }

        [Fact]
        public void TwoGamesShowEachOthersPlayersALateJoinerSeesEarlierSpawnsAndTheyGoWhenTheHostLeaves()
        {
            int port = FreePort();
            GameHost host = Host(port);
            // The host becomes the teleport character and spawns a creature through the P menu
            // before anyone joins, so the joiner must receive an earlier spawn.
            ChatPauseSplitTests.Say(host, "BLOCKVILLE.DEV.SYRELOR");
            host.Execute("press P");
            host.Execute("frames 2");
            Play.Click(host, "NEXT >");
            Play.Click(host, "Chicken");
            host.Execute("press P");
            Assert.Contains("active=yes", host.Execute("find Shared NPC 000001"));
            using (SecondGame peer = Joiner(port))
            {
                Both(host, peer, 20);
                BlockvilleRemotePlayerProxy proxy = Object.FindAnyObjectByType<BlockvilleRemotePlayerProxy>();
                // The host sees the joiner as one remote proxy with player id 200.
                Assert.Equal(200UL, proxy.PlayerId);
                Vector3 before = proxy.transform.position;
                // Holding W on the peer must carry its proxy on the host more than 2 units along
                // z.
                peer.Send("key W down");
                Both(host, peer, 30);
                peer.Send("key W up");
                Both(host, peer, 5);
                Assert.True(proxy.transform.position.z > before.z + 2f);

                // The peer's answers are read from Seen after Sync.
                peer.Send("find Remote Player 100");
                peer.Send("find Shared NPC 000001");
                peer.Sync();
                Assert.Contains("Remote Player 100 active=yes", peer.Seen.ToString());
                Assert.Contains("Shared NPC 000001 active=yes", peer.Seen.ToString());

                // When the host exits to the main menu, the peer must remove both the remote
                // player and the shared creature.
                host.Execute("press Escape");
                Play.Click(host, "EXIT TO MAIN MENU");
                Both(host, peer, 10);
                peer.Send("find Remote Player 100");
                peer.Send("find Shared NPC 000001");
                peer.Sync();
                Assert.Contains("Remote Player 100 not found", peer.Seen.ToString());
                Assert.Contains("Shared NPC 000001 not found", peer.Seen.ToString());
            }
        }

        [Fact]
        public void TheCarBreaksTheOtherGamesPlayerOnItsOwnGame()
        {
            int port = FreePort();
            GameHost host = Host(port);
            using (SecondGame peer = Joiner(port))
            {
                Both(host, peer, 20);
                BlockvilleRemotePlayerProxy proxy = Object.FindAnyObjectByType<BlockvilleRemotePlayerProxy>();
                NpcCreatureTests.Put(host, new Vector3(-9.5f, 0.05f, -12f));
                host.Execute("press E");
                Assert.True(Player.IsDriving);
                Transform car = StandInEngine.FindByName("Red Car").transform;
                // The car is placed 5 units along negative z from the proxy and 0.56 above it,
                // then driven into the proxy from this game.
                car.position = proxy.transform.position + new Vector3(0f, 0.56f, -5f);
                host.Execute("key W down");
                Both(host, peer, 30);
                host.Execute("key W up");
                // Broken, the other player cannot walk for a while.
                Vector3 before = proxy.transform.position;
                // This is measured on the host's copy of the peer, so the hit applied here must
                // have stopped that player in the peer's own game.
                peer.Send("key W down");
                Both(host, peer, 30);
                peer.Send("key W up");
                Both(host, peer, 5);
                Assert.True(Vector3.Distance(before, proxy.transform.position) < 0.1f);
            }
        }

        [Fact]
        public void JoiningWhereNobodyHostsSaysSoAndTheMenuStaysUsable()
        {
            GameHost host = Play.Start("--scene", "BlockvilleMainMenu");
            // A freshly probed port has no listener, so JOIN fails and reports the loopback
            // address.
            PlayerPrefs.SetInt("Blockville.LanPort", FreePort());
            host.Execute("frames 2");
            Play.Click(host, "PLAY");
            Play.Click(host, "JOIN");
            Assert.Contains("Nobody is hosting at 127.0.0.1", host.Execute("screen"));
            Assert.Equal("BlockvilleMainMenu\n", host.Execute("scene"));
            // BACK must close the play menu after the failed join.
            Play.Click(host, "BACK");
            Assert.False(BlockvilleLanMultiplayer.IsPlayMenuOpen);
        }

        /// <summary>A bare peer on loopback speaking the session's lines, to test the host's rules.</summary>
        sealed class RawPeer : IDisposable
        {
            readonly TcpClient client = new TcpClient();
            readonly StreamReader reader;
            readonly StreamWriter writer;

            public RawPeer(int port)
            {
                client.Connect(IPAddress.Loopback, port);
                // Reads block for at most five seconds, and the writer flushes each line and ends
                // it with a bare newline.
                client.ReceiveTimeout = 5000;
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            }

            public void Send(string line) => writer.WriteLine(line);

            /// <summary>The next line that starts with the word, skipping others; the host game runs meanwhile.</summary>
            public string Next(GameHost host, string word)
            {
                // Runs up to 200 host frames, reading every available line after each one; lines
                // that do not start with word are discarded, and null is returned if none matches.
                for (int i = 0; i < 200; i++)
                {
                    host.Execute("frames 1");
                    while (client.Available > 0)
                    {
                        string line = reader.ReadLine();
                        if (line.StartsWith(word)) return line;
                    }
                }
                return null;
            }

            public void Dispose() => client.Close();
        }

        [Fact]
        public void TheHostGivesABodyToOneHolderNumbersEachSpawnOnceAndDropsALostPeer()
        {
            int port = FreePort();
            GameHost host = Host(port);
            Rigidbody trolley = StandInEngine.FindByName("Mine Trolley").GetComponent<Rigidbody>();
            using (RawPeer peer = new RawPeer(port))
            {
                // The host welcomes the raw peer as number 2.
                Assert.Equal("WELCOME|2", peer.Next(host, "WELCOME"));
                // While this game holds the trolley, the peer's claim is answered with holder 1;
                // when this game lets go the host sends FREE, and a new claim gives holder 2.
                Assert.True(BlockvilleLanMultiplayer.TryBeginSharedObjectInteraction(trolley));
                peer.Send("CLAIM|Mine Rail/Mine Trolley");
                Assert.Equal("HOLD|Mine Rail/Mine Trolley|1", peer.Next(host, "HOLD"));
                BlockvilleLanMultiplayer.EndSharedObjectInteraction(trolley);
                Assert.Equal("FREE|Mine Rail/Mine Trolley", peer.Next(host, "FREE"));
                peer.Send("CLAIM|Mine Rail/Mine Trolley");
                Assert.Equal("HOLD|Mine Rail/Mine Trolley|2", peer.Next(host, "HOLD"));
                // With the peer holding the trolley, this game cannot start interacting with it.
                Assert.False(BlockvilleLanMultiplayer.TryBeginSharedObjectInteraction(trolley));
                // An OBJ line from the holder moves the host's trolley, and two frames later its z
                // is 9.
                peer.Send("OBJ|Mine Rail/Mine Trolley|16|0.45|9|0|0|0|1");
                host.Execute("frames 2");
                Assert.Equal(9f, trolley.transform.position.z, 2);

                // A box too heavy to carry is only hung from, so this game lets it go at once.
                StandInEngine.FindByName("Light Box").GetComponent<Rigidbody>().mass = 30f;
                host.Execute("look 300 0");
                host.Execute("key W down");
                host.Execute("frames 30");
                host.Execute("key W up");
                host.Execute("key Mouse0 down");
                // FREE is sent while the button is still down, and the peer's later claim is
                // granted as holder 2.
                Assert.Equal("FREE|Green Movement Test Platform/Light Box", peer.Next(host, "FREE"));
                host.Execute("key Mouse0 up");
                peer.Send("CLAIM|Green Movement Test Platform/Light Box");
                Assert.Equal("HOLD|Green Movement Test Platform/Light Box|2", peer.Next(host, "HOLD"));

                // Two spawn requests are answered in order with ids 1 and 2, and the second
                // appears on the host as Shared NPC 000002.
                peer.Send("SPAWNREQ|15|2|0.65|2|0");
                peer.Send("SPAWNREQ|15|4|0.65|2|0");
                Assert.StartsWith("SPAWN|1|15|", peer.Next(host, "SPAWN|"));
                Assert.StartsWith("SPAWN|2|15|", peer.Next(host, "SPAWN|"));
                Assert.Contains("active=yes", host.Execute("find Shared NPC 000002"));

                // A POSE line makes the host build a proxy; Next with a word that never matches
                // simply runs 200 frames.
                peer.Send("POSE|200|5|0|5|0|0");
                peer.Next(host, "never");
                Assert.NotNull(Object.FindAnyObjectByType<BlockvilleRemotePlayerProxy>());
            }
            // After the socket closes, the host has up to 100 frames to drop the proxy, and the
            // peer's hold on the trolley must go with it.
            for (int i = 0; i < 100 && Object.FindAnyObjectByType<BlockvilleRemotePlayerProxy>() != null; i++) host.Execute("frames 1");
            Assert.Null(Object.FindAnyObjectByType<BlockvilleRemotePlayerProxy>());
            Assert.True(BlockvilleLanMultiplayer.TryBeginSharedObjectInteraction(trolley));
        }
    }
}
