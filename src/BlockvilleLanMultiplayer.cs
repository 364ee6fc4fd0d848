/*
 * Runs the play menu and a line-based TCP protocol between one host and any number of joiners, who
 * connect only to the host. Reader threads queue each received line into the session's inbox, and
 * Session.Update handles them on the main thread, so game objects are touched only there. A
 * message is '|'-separated fields with a tag first and numbers in invariant round-trip form. The
 * host is peer 1 and numbers joiners 2, 3 and on. A joiner is peer 0 until WELCOME arrives,
 * sending no poses and claiming no bodies meanwhile. The host relays joiners' messages and rules
 * on body holders and NPC serials.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The play menu of the main menu, and LAN play. SOLO plays alone; HOST listens for peers on the
/// port setting and JOIN connects to the address setting (this machine unless changed), and both
/// load the gameplay scene. In a session every peer shows the others' players as remote proxies,
/// NPC spawns are numbered by the host and made on every peer (the host's copy acts, the others
/// follow it), car hits on a proxy reach the peer that owns the player, and a shared body is held by
/// one peer at a time, as the host decides. Leaving the gameplay scene or losing the connection ends
/// the session. Without a session every request is answered locally: the caller spawns, nothing is
/// granted, and remote breaks have no one to reach.
/// </summary>
public static class BlockvilleLanMultiplayer
{
    /// <summary>
    /// PlayerPrefs keys for the LAN settings; the menu saves the address after a successful join,
    /// while the port is only read, falling back to 7777.
    /// </summary>
    private const string PortSetting = "Blockville.LanPort";
    private const string AddressSetting = "Blockville.LanAddress";
    private const int DefaultPort = 7777;
    private const string DefaultAddress = "127.0.0.1";

    /// <summary>
    /// Set while the play menu is on screen and cleared by PlayMenu.Close, so OpenPlayMenu makes at
    /// most one menu at a time.
    /// </summary>
    private static PlayMenu playMenu;
    /// <summary>
    /// The live session, or null when playing alone; every public request below checks it first.
    /// End and OnDestroy clear it only while it still points at their own session.
    /// </summary>
    private static Session session;

    public static bool IsPlayMenuOpen { get { return playMenu != null; } }

    /// <summary>
    /// Shows the play menu over the main menu: SOLO, HOST, the address with JOIN, and BACK.
    /// </summary>
    public static void OpenPlayMenu()
    {
        if (playMenu != null) return;
        playMenu = new GameObject("Blockville Play Menu").AddComponent<PlayMenu>();
    }

    /// <summary>
    /// In a session the spawn position is picked here, once, and the host numbers the spawn that
    /// every peer then makes; true tells the menu it is handled. Alone, false: the caller spawns.
    /// </summary>
    public static bool RequestSharedNpcSpawn(NPCSpawner spawner, int optionIndex, Transform sourcePlayer)
    {
        if (session == null || spawner == null || sourcePlayer == null) return false;
        // The position is chosen once here, on the requesting peer, and travels with the request,
        // so every peer places the NPC at the same spot.
        session.RequestSpawn(spawner, optionIndex, spawner.SharedSpawnPosition(optionIndex, sourcePlayer), sourcePlayer.rotation);
        return true;
    }

    /// <summary>
    /// True when this peer may hold the body: nobody else holds it. Alone, nothing is shared, so
    /// false (a kinematic body stays a fixed anchor).
    /// </summary>
    public static bool TryBeginSharedObjectInteraction(Rigidbody body)
    {
        // TryHold answers at once from what this peer knows; on a joiner a later HOLD from the
        // host can overturn that answer.
        return session != null && body != null && session.TryHold(body);
    }

    public static void EndSharedObjectInteraction(Rigidbody body)
    {
        if (session != null && body != null) session.Release(body);
    }

    public static void RequestRemotePlayerBreak(ulong playerId, Vector3 impact)
    {
        // Session.SendBreak finds the owning peer from the id itself.
        if (session != null) session.SendBreak(playerId, impact);
    }

    private static int Port { get { return PlayerPrefs.GetInt(PortSetting, DefaultPort); } }

    private static string Address
    {
        get
        {
            string saved = PlayerPrefs.GetString(AddressSetting, DefaultAddress);
            // An empty saved address, like a missing one, gives 127.0.0.1.
            return string.IsNullOrEmpty(saved) ? DefaultAddress : saved;
        }
        set
        {
            PlayerPrefs.SetString(AddressSetting, value);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// "R" writes enough digits that parsing gives back the same float, and the invariant culture
    /// lets peers with different regional settings read each other's numbers.
    /// </summary>
    private static string Number(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    /// <summary>
    /// A player's id over the network: the peer's number times 100 plus the player's place on that
    /// peer (the keyboard player 0, "Controller Player N" N - 1).
    /// </summary>
    private static ulong PlayerId(int peer, PlayerMovementTest player)
    {
        const string prefix = "Controller Player ";
        string name = player.gameObject.name;
        // Example: on peer 2, "Controller Player 3" gives place 2 and id 202, and any other name
        // gives place 0, so the keyboard player is 200. The owner is recovered as id / 100, which
        // holds while places stay below 100.
        int place = name.StartsWith(prefix) && int.TryParse(name.Substring(prefix.Length), out int number) ? number - 1 : 0;
        return (ulong)(peer * 100 + place);
    }

    /// <summary>A shared body is known by its path from its root, the same on every peer.</summary>
    private static string Key(Transform body)
    {
        string key = body.name;
        // Walks up to the root, prefixing each parent's name: "Door" under "Hall" under "City"
        // gives "City/Hall/Door". Objects with the same path share one key.
        for (Transform parent = body.parent; parent != null; parent = parent.parent) key = parent.name + "/" + key;
        return key;
    }

    private static Transform FindByKey(string key)
    {
        // Splits at the first '/' only: "City/Hall/Door" gives the root "City" and the path
        // "Hall/Door", which Transform.Find follows down. GameObject.Find skips inactive objects,
        // so an inactive root gives null.
        string[] parts = key.Split(new[] { '/' }, 2);
        GameObject root = GameObject.Find(parts[0]);
        if (root == null) return null;
        return parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
    }

    /// <summary>One TCP connection, read line by line on its own thread into the session's inbox.</summary>
    private sealed class Link
    {
        /// <summary>
        /// Set by the host when it handles this link's HELLO; on a joiner the single link to the
        /// host keeps 0.
        /// </summary>
        public int peer;
        readonly TcpClient client;
        readonly StreamWriter writer;
        readonly object sending = new object();

        public Link(TcpClient client, ConcurrentQueue<KeyValuePair<Link, string>> inbox)
        {
            this.client = client;
            NetworkStream stream = client.GetStream();
            // UTF-8 without a byte-order mark, flushed on every WriteLine and ended with '\n', so
            // each message goes out at once as one whole line.
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            // The thread only queues lines and never touches Unity objects. ReadLine gives null
            // when the other side closes, and a closed client ends the loop through the caught
            // exceptions; either way the null line follows.
            Thread thread = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) inbox.Enqueue(new KeyValuePair<Link, string>(this, line));
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                // A null line tells the session the connection is gone.
                inbox.Enqueue(new KeyValuePair<Link, string>(this, null));
            }) { IsBackground = true, Name = "Blockville LAN link" };
            thread.Start();
        }

        public void Send(string line)
        {
            // The lock keeps WriteLine calls from interleaving on the stream. A failed send just
            // drops its line; a dead connection is reported by the reader thread's null line
            // instead.
            try { lock (sending) writer.WriteLine(line); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Closing the client also ends the reader thread, which then queues its null line.
        /// </summary>
        public void Close() { client.Close(); }
    }

    /// <summary>
    /// The live session: its connections, the remote players' proxies, the shared NPCs and the
    /// holders of shared bodies. It outlives the scene load into the gameplay scene and ends when
    /// that scene is left.
    /// </summary>
    private sealed class Session : MonoBehaviour
    {
        bool isHost;
        int peer;
        /// <summary>
        /// Peer 1 is the host and 0 marks an unwelcomed joiner, so the first joiner gets 2.
        /// </summary>
        int nextPeer = 2;
        /// <summary>
        /// The last NPC serial given out; the first spawn gets 1.
        /// </summary>
        int nextSerial;
        /// <summary>
        /// Counts in-game frames so poses go out on every third one.
        /// </summary>
        int frame;
        /// <summary>
        /// reachedGame turns true on the first frame the gameplay scene is active, so frames before
        /// the load completes do not end the session.
        /// </summary>
        bool reachedGame, ended;
        TcpListener listener;
        readonly List<Link> links = new List<Link>();
        readonly ConcurrentQueue<KeyValuePair<Link, string>> inbox = new ConcurrentQueue<KeyValuePair<Link, string>>();
        readonly Dictionary<ulong, BlockvilleRemotePlayerProxy> proxies = new Dictionary<ulong, BlockvilleRemotePlayerProxy>();
        readonly Dictionary<int, GameObject> sharedNpcs = new Dictionary<int, GameObject>();
        /// <summary>
        /// The SPAWN line of each serial, kept by the host and sent again to late joiners.
        /// </summary>
        readonly Dictionary<int, string> spawnLines = new Dictionary<int, string>();
        /// <summary>
        /// Body key to the peer holding it, as this peer knows it; the host's table is the one that
        /// decides.
        /// </summary>
        readonly Dictionary<string, int> holders = new Dictionary<string, int>();
        /// <summary>
        /// Set by RequestSpawn, or looked up in the scene when a SPAWN line arrives first.
        /// </summary>
        NPCSpawner spawner;

        public static Session Host(int port)
        {
            // Listens on every local address. Start throws SocketException if the port cannot be
            // taken, before any session object exists, and StartSession reports it.
            TcpListener listening = new TcpListener(IPAddress.Any, port);
            listening.Start();
            Session created = Create(true, 1);
            created.listener = listening;
            // Each accepted client becomes a Link at once but is queued with a HELLO line, so its
            // peer number and its place in links are set on the main thread. Stopping the listener
            // makes AcceptTcpClient throw, which ends this thread.
            Thread accepting = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listening.AcceptTcpClient();
                        client.NoDelay = true;
                        created.inbox.Enqueue(new KeyValuePair<Link, string>(new Link(client, created.inbox), "HELLO"));
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "Blockville LAN host" };
            accepting.Start();
            return created;
        }

        public static Session Join(string address, int port)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                // Waits up to 3000 ms. A timeout becomes an exception, so it and a refused or
                // failed connection take one path: the client is closed and null tells the menu
                // nobody is hosting.
                if (!client.ConnectAsync(address, port).Wait(3000)) throw new SocketException((int)SocketError.TimedOut);
            }
            catch (Exception)
            {
                client.Close();
                return null;
            }
            // The joiner starts as peer 0 with its one link to the host.
            Session created = Create(false, 0);
            created.links.Add(new Link(client, created.inbox));
            return created;
        }

        static Session Create(bool host, int peer)
        {
            GameObject holder = new GameObject("Blockville LAN Session");
            // Kept across scene loads, as the session is made on the main menu and must live on
            // into the gameplay scene.
            DontDestroyOnLoad(holder);
            Session created = holder.AddComponent<Session>();
            created.isHost = host;
            created.peer = peer;
            return created;
        }

        void Update()
        {
            if (ended) return;
            // Handles everything the threads queued since the last frame. A null line means that
            // link is gone. A message can end the session, as when a joiner loses the host, so
            // ended is checked after each one.
            while (inbox.TryDequeue(out KeyValuePair<Link, string> message))
            {
                if (message.Value == null) Lost(message.Key);
                else Receive(message.Key, message.Value);
                if (ended) return;
            }
            bool inGame = SceneManager.GetActiveScene().name == MainMenuChaosDirector.GameplaySceneName;
            if (inGame) reachedGame = true;
            else if (reachedGame) { End("left the game"); return; }
            // ++frame runs only in the game, as || stops first when not in the game, so poses go
            // out on in-game frames 3, 6, 9 and so on.
            if (!inGame || ++frame % 3 != 0) return;
            SendPoses();
        }

        void SendPoses()
        {
            // A joiner without its peer number would send ids on peer 0, so it waits for WELCOME.
            if (peer == 0) return;
            foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
            {
                Vector3 p = player.transform.position;
                // POSE|id|x|y|z|yaw|driving, one line per local player.
                Broadcast(string.Join("|", "POSE", PlayerId(peer, player).ToString(CultureInfo.InvariantCulture),
                    Number(p.x), Number(p.y), Number(p.z), Number(player.transform.eulerAngles.y), player.IsDriving ? "1" : "0"), null);
            }
            // Only the host's copies act, so only the host sends NPC lines:
            // NPC|serial|x|y|z|yaw|visible|emote. Visible and emote come from a BobRealityNPC, or
            // are 0 and 0 without one.
            if (isHost)
            {
                foreach (KeyValuePair<int, GameObject> shared in sharedNpcs)
                {
                    if (shared.Value == null) continue;
                    Transform t = shared.Value.transform;
                    BobRealityNPC bob = shared.Value.GetComponent<BobRealityNPC>();
                    Broadcast(string.Join("|", "NPC", shared.Key.ToString(CultureInfo.InvariantCulture), Number(t.position.x), Number(t.position.y),
                        Number(t.position.z), Number(t.eulerAngles.y), bob != null && bob.IsInReality ? "1" : "0",
                        bob != null ? ((int)bob.CurrentEmote).ToString(CultureInfo.InvariantCulture) : "0"), null);
                }
            }
            // Each peer sends the bodies it holds, rotation as a full quaternion; a key that no
            // longer finds an object is skipped.
            foreach (KeyValuePair<string, int> held in holders)
            {
                if (held.Value != peer) continue;
                Transform body = FindByKey(held.Key);
                if (body == null) continue;
                Quaternion r = body.rotation;
                Broadcast(string.Join("|", "OBJ", held.Key, Number(body.position.x), Number(body.position.y), Number(body.position.z),
                    Number(r.x), Number(r.y), Number(r.z), Number(r.w)), null);
            }
        }

        /// <summary>The host sends to every client but the one a message came from; a client sends to the host.</summary>
        void Broadcast(string line, Link except)
        {
            foreach (Link link in links.ToArray())
                if (link != except) link.Send(line);
        }

        void Receive(Link from, string line)
        {
            // An unknown tag matches no case and is ignored; field positions follow the send
            // formats in SendPoses, RequestSpawn, NumberSpawn and SendBreak.
            string[] f = line.Split('|');
            switch (f[0])
            {
                case "HELLO":
                    // Only the host gets HELLO, from its own accept thread. The link joins links
                    // only now, then hears its number, every current holder and the SPAWN line of
                    // each shared NPC still alive.
                    from.peer = nextPeer++;
                    links.Add(from);
                    from.Send("WELCOME|" + from.peer);
                    foreach (KeyValuePair<string, int> held in holders) from.Send("HOLD|" + held.Key + "|" + held.Value);
                    // A late joiner gets the shared NPCs still alive; their poses follow as usual.
                    foreach (KeyValuePair<int, GameObject> shared in sharedNpcs) if (shared.Value != null) from.Send(spawnLines[shared.Key]);
                    break;
                case "WELCOME":
                    peer = int.Parse(f[1], CultureInfo.InvariantCulture);
                    break;
                case "POSE":
                    ulong id = ulong.Parse(f[1], CultureInfo.InvariantCulture);
                    // Poses whose peer part is this peer's own number are ignored; others move
                    // that player's proxy, and the host relays them to every joiner but the
                    // sender.
                    if ((int)(id / 100) == peer) break;
                    ShowRemotePlayer(id, new Vector3(Number(f[2]), Number(f[3]), Number(f[4])), Number(f[5]), f[6] == "1");
                    if (isHost) Broadcast(line, from);
                    break;
                case "LEAVE":
                    RemovePeer(int.Parse(f[1], CultureInfo.InvariantCulture));
                    break;
                case "SPAWNREQ":
                    // SPAWNREQ|option|x|y|z|yaw: only the host numbers it, and it makes and
                    // announces the NPC as it does its own requests.
                    if (isHost) NumberSpawn(int.Parse(f[1], CultureInfo.InvariantCulture), Read(f, 2), Number(f[5]));
                    break;
                case "SPAWN":
                    // SPAWN|serial|option|x|y|z|yaw makes a replica; the joiner that asked gets
                    // its NPC this way too.
                    MakeShared(int.Parse(f[1], CultureInfo.InvariantCulture), int.Parse(f[2], CultureInfo.InvariantCulture), Read(f, 3), Number(f[6]), false);
                    break;
                case "NPC":
                    FollowShared(int.Parse(f[1], CultureInfo.InvariantCulture), Read(f, 2), Number(f[5]), f[6] == "1", int.Parse(f[7], CultureInfo.InvariantCulture));
                    break;
                case "BREAK":
                    // The whole line is passed on so a relaying host forwards it unchanged to the
                    // owner.
                    Break(ulong.Parse(f[1], CultureInfo.InvariantCulture), Read(f, 2), line);
                    break;
                case "CLAIM":
                    if (!isHost) break;
                    // The host decides: the first claim on a free body wins, and every peer is told
                    // who holds it, the loser included.
                    if (!holders.TryGetValue(f[1], out int holder)) holders[f[1]] = holder = from.peer;
                    if (holder == from.peer) Broadcast("HOLD|" + f[1] + "|" + holder, null);
                    else from.Send("HOLD|" + f[1] + "|" + holder);
                    break;
                case "HOLD":
                    // HOLD replaces whatever this peer assumed, including a joiner's own early
                    // hold from TryHold when the host gave the body to another peer.
                    holders[f[1]] = int.Parse(f[2], CultureInfo.InvariantCulture);
                    break;
                case "RELEASE":
                    // Only the current holder's release counts; a RELEASE for a body held by
                    // someone else is ignored.
                    if (isHost && holders.TryGetValue(f[1], out int holding) && holding == from.peer) Free(f[1]);
                    break;
                case "FREE":
                    // Removing a missing key changes nothing, so the FREE that follows a joiner's
                    // own RELEASE is harmless there.
                    holders.Remove(f[1]);
                    break;
                case "OBJ":
                    // Ignored while this peer holds the body or knows no holder, so a remote pose
                    // never moves a body held here.
                    if (!holders.TryGetValue(f[1], out int mover) || mover == peer) break;
                    Transform body = FindByKey(f[1]);
                    if (body != null)
                        body.SetPositionAndRotation(Read(f, 2), new Quaternion(Number(f[5]), Number(f[6]), Number(f[7]), Number(f[8])));
                    if (isHost) Broadcast(line, from);
                    break;
            }
        }

        /// <summary>
        /// Three fields from at onward as a vector: Read(f, 2) takes fields 2, 3 and 4.
        /// </summary>
        static Vector3 Read(string[] f, int at) { return new Vector3(Number(f[at]), Number(f[at + 1]), Number(f[at + 2])); }

        void ShowRemotePlayer(ulong id, Vector3 position, float yaw, bool seated)
        {
            // A proxy whose object was destroyed compares equal to null, so the next pose makes a
            // new one.
            if (!proxies.TryGetValue(id, out BlockvilleRemotePlayerProxy proxy) || proxy == null)
            {
                proxy = MakeProxyBody("Remote Player " + id).AddComponent<BlockvilleRemotePlayerProxy>();
                proxies[id] = proxy;
            }
            proxy.Configure(id, seated);
            proxy.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>A plain body of cubes, with no colliders, standing on its pivot.</summary>
        static GameObject MakeProxyBody(string name)
        {
            GameObject root = new GameObject(name);
            // The pivot is at the feet: legs span y 0.005 to 0.755, torso 0.75 to 1.45 and head
            // 1.455 to 1.905.
            Part(root.transform, new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.7f, 0.35f));
            Part(root.transform, new Vector3(0f, 1.68f, 0f), new Vector3(0.45f, 0.45f, 0.45f));
            Part(root.transform, new Vector3(0f, 0.38f, 0f), new Vector3(0.5f, 0.75f, 0.25f));
            return root;
        }

        static void Part(Transform parent, Vector3 position, Vector3 size)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider goes at the end of the frame, leaving the cube's mesh.
            Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = size;
        }

        void RemovePeer(int leaving)
        {
            // Keys are copied first, since removing from a dictionary while enumerating it throws.
            // Peer 3 loses ids 300 to 399.
            foreach (ulong id in new List<ulong>(proxies.Keys))
            {
                if ((int)(id / 100) != leaving) continue;
                if (proxies[id] != null) Destroy(proxies[id].gameObject);
                proxies.Remove(id);
            }
            foreach (string key in new List<string>(holders.Keys))
                if (holders[key] == leaving) { if (isHost) Free(key); else holders.Remove(key); }
        }

        void Free(string key)
        {
            holders.Remove(key);
            // Sent to every joiner after the host drops the key itself.
            Broadcast("FREE|" + key, null);
        }

        void Lost(Link link)
        {
            // A joiner has only the host link, so losing it ends the session; the host instead
            // drops the peer's proxies and holds and tells the other joiners with LEAVE.
            links.Remove(link);
            link.Close();
            if (!isHost) { End("the connection to the host was lost"); return; }
            RemovePeer(link.peer);
            Broadcast("LEAVE|" + link.peer, null);
        }

        public void RequestSpawn(NPCSpawner from, int option, Vector3 position, Quaternion rotation)
        {
            // Kept so MakeShared spawns through the same spawner.
            spawner = from;
            // The host numbers its own request at once; a joiner asks the host and gets its copy
            // back as a SPAWN line.
            if (isHost) NumberSpawn(option, position, rotation.eulerAngles.y);
            else Broadcast(string.Join("|", "SPAWNREQ", option.ToString(CultureInfo.InvariantCulture), Number(position.x), Number(position.y), Number(position.z), Number(rotation.eulerAngles.y)), null);
        }

        /// <summary>The host gives each spawn the next number, once, makes its own acting copy and tells every peer.</summary>
        void NumberSpawn(int option, Vector3 position, float yaw)
        {
            // Serials count up from 1 and are not reused: the third spawn of a session gets 3,
            // whoever asked.
            int serial = ++nextSerial;
            spawnLines[serial] = string.Join("|", "SPAWN", serial.ToString(CultureInfo.InvariantCulture), option.ToString(CultureInfo.InvariantCulture),
                Number(position.x), Number(position.y), Number(position.z), Number(yaw));
            // Sent before the local copy is made; the stored line is what HELLO later gives a late
            // joiner.
            Broadcast(spawnLines[serial], null);
            MakeShared(serial, option, position, yaw, true);
        }

        void MakeShared(int serial, int option, Vector3 position, float yaw, bool acting)
        {
            if (spawner == null) spawner = FindAnyObjectByType<NPCSpawner>();
            // A serial already present is not spawned twice, and with no spawner in the scene
            // nothing is made.
            if (spawner == null || sharedNpcs.ContainsKey(serial)) return;
            GameObject spawned = spawner.SpawnSharedOptionAt(option, serial, position, Quaternion.Euler(0f, yaw, 0f));
            if (spawned == null) return;
            sharedNpcs[serial] = spawned;
            if (acting) return;
            // A replica only animates and follows the host's copy.
            NPCWalker walker = spawned.GetComponent<NPCWalker>();
            if (walker != null) walker.SetNetworkAnimationOnly(true);
            ChaosChicken chicken = spawned.GetComponent<ChaosChicken>();
            if (chicken != null) chicken.SetNetworkAnimationOnly(true);
            YetiHunter creature = spawned.GetComponent<YetiHunter>();
            if (creature != null) creature.SetNetworkAnimationOnly(true);
            SquishCubeNPC cube = spawned.GetComponent<SquishCubeNPC>();
            if (cube != null) cube.SetNetworkAnimationOnly(true);
            VoidJellyNPC jelly = spawned.GetComponent<VoidJellyNPC>();
            if (jelly != null) jelly.SetNetworkAnimationOnly(true);
            BobRealityNPC bob = spawned.GetComponent<BobRealityNPC>();
            if (bob != null) bob.SetNetworkReplica(true);
            // The Rigidbody is made kinematic so physics leaves the replica where the NPC lines
            // put it.
            Rigidbody body = spawned.GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;
        }

        void FollowShared(int serial, Vector3 position, float yaw, bool visible, int emote)
        {
            // Lines for serials never made here, or whose NPC was destroyed, are dropped.
            if (!sharedNpcs.TryGetValue(serial, out GameObject replica) || replica == null) return;
            replica.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            BobRealityNPC bob = replica.GetComponent<BobRealityNPC>();
            if (bob != null) bob.ApplyNetworkState(visible, emote);
        }

        public void SendBreak(ulong id, Vector3 impact)
        {
            // The line is built here so the same text can be forwarded unchanged.
            Break(id, impact, string.Join("|", "BREAK", id.ToString(CultureInfo.InvariantCulture), Number(impact.x), Number(impact.y), Number(impact.z)));
        }

        /// <summary>The peer that owns the player breaks it; the host passes the request on to that peer.</summary>
        void Break(ulong id, Vector3 impact, string line)
        {
            // Example: id 302 belongs to peer 3. On peer 3 the player with id 302 breaks; a joiner
            // sends the line to the host, and the host sends it only to peer 3's link.
            int owner = (int)(id / 100);
            if (owner == peer)
            {
                foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
                    if (PlayerId(peer, player) == id) player.BreakApart(impact);
                return;
            }
            foreach (Link link in links)
                if (!isHost || link.peer == owner) link.Send(line);
        }

        public bool TryHold(Rigidbody body)
        {
            // The first local claim records this peer and returns true before the host answers; if
            // the host's HOLD names another peer, that entry replaces it and later calls return
            // false.
            string key = Key(body.transform);
            if (holders.TryGetValue(key, out int holder)) return holder == peer;
            // A joiner before WELCOME holds nothing, as its claim would carry peer 0.
            if (peer == 0) return false;
            holders[key] = peer;
            if (isHost) Broadcast("HOLD|" + key + "|" + peer, null);
            else Broadcast("CLAIM|" + key, null);
            return true;
        }

        public void Release(Rigidbody body)
        {
            string key = Key(body.transform);
            // Releasing a body this peer does not hold does nothing.
            if (!holders.TryGetValue(key, out int holder) || holder != peer) return;
            if (isHost) Free(key);
            else { holders.Remove(key); Broadcast("RELEASE|" + key, null); }
        }

        public void End(string reason)
        {
            // End can be reached more than once, for example by Lost and by a later frame; only
            // the first call logs and destroys.
            if (ended) return;
            ended = true;
            if (session == this) session = null;
            Debug.Log("LAN session ended: " + reason + ".");
            Destroy(gameObject);
        }

        /// <summary>
        /// However the session goes, its connections close and the remote players leave with it,
        /// and on a joiner the replicas of the host's NPCs too.
        /// </summary>
        void OnDestroy()
        {
            // Stopping the listener ends the accept thread and closing each link ends its reader;
            // those threads may still queue into this inbox, which nothing reads any more.
            if (listener != null) listener.Stop();
            foreach (Link link in links) link.Close();
            links.Clear();
            foreach (BlockvilleRemotePlayerProxy proxy in proxies.Values)
                if (proxy != null) Destroy(proxy.gameObject);
            proxies.Clear();
            // The host's NPCs are its own acting copies and stay; a joiner's replicas go.
            if (!isHost)
                foreach (GameObject replica in sharedNpcs.Values)
                    if (replica != null) Destroy(replica);
            if (session == this) session = null;
        }
    }

    private sealed class PlayMenu : MonoBehaviour
    {
        private GUIStyle titleStyle, buttonStyle, panelStyle, fieldStyle;
        private string address;
        private string message = string.Empty;

        /// <summary>
        /// The field starts from the saved address, or 127.0.0.1.
        /// </summary>
        private void Awake() { address = Address; }

        /// <summary>The address field takes the typed text, as the chat does.</summary>
        private void Update()
        {
            // inputString holds this frame's typed characters: '\b' removes one, other control
            // characters are dropped, and the field stops at 64 characters. Every key typed while
            // the menu is open lands here.
            foreach (char c in Input.inputString)
            {
                if (c == '\b') { if (address.Length > 0) address = address.Substring(0, address.Length - 1); }
                else if (!char.IsControl(c) && address.Length < 64) address += c;
            }
        }

        private void OnGUI()
        {
            EnsureStyles();
            // Centred, clear of the title buttons at the bottom left, which keep drawing underneath.
            float width = Mathf.Min(420f, Screen.width - 30f), height = 520f;
            Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            float x = panel.x + 55f, w = panel.width - 110f;
            GUI.Box(panel, GUIContent.none, panelStyle);
            GUI.Label(new Rect(panel.x + 28f, panel.y + 14f, panel.width - 56f, 58f), "PLAY", titleStyle);
            if (GUI.Button(new Rect(x, panel.y + 80f, w, 60f), "SOLO", buttonStyle))
            {
                // Close clears playMenu before the load, and return skips drawing the rest of a
                // menu being destroyed.
                Close();
                SceneManager.LoadScene(MainMenuChaosDirector.GameplaySceneName);
                return;
            }
            if (GUI.Button(new Rect(x, panel.y + 155f, w, 60f), "HOST", buttonStyle)) StartSession(true);
            GUI.Box(new Rect(x, panel.y + 230f, w, 40f), "ADDRESS  " + address + "_", fieldStyle);
            if (GUI.Button(new Rect(x, panel.y + 280f, w, 60f), "JOIN", buttonStyle)) StartSession(false);
            if (GUI.Button(new Rect(x, panel.y + 355f, w, 60f), "BACK", buttonStyle)) Close();
            if (message.Length > 0) GUI.Label(new Rect(panel.x + 20f, panel.y + 430f, panel.width - 40f, 60f), message, fieldStyle);
        }

        private void StartSession(bool host)
        {
            // Any earlier session is ended first, which also clears the static session.
            if (session != null) session.End("a new session started");
            try
            {
                // Hosting throws SocketException when the port cannot be taken; joining returns
                // null on any failure instead.
                session = host ? Session.Host(Port) : Session.Join(address.Trim(), Port);
            }
            catch (SocketException failure)
            {
                message = "Cannot host on port " + Port + ": " + failure.Message;
                return;
            }
            if (session == null)
            {
                message = "Nobody is hosting at " + address.Trim() + ":" + Port + ".";
                return;
            }
            // Only a successful join saves the typed address; hosting leaves the saved one as it
            // was.
            if (!host) Address = address.Trim();
            Close();
            SceneManager.LoadScene(MainMenuChaosDirector.GameplaySceneName);
        }

        private void Close()
        {
            playMenu = null;
            Destroy(gameObject);
        }

        private void EnsureStyles()
        {
            // Built on the first OnGUI call, as GUI.skin can only be read inside OnGUI.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { background = Solid(new Color(0.94f, 0.08f, 0.11f, 0.96f)), textColor = Color.white } };
            panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = Solid(new Color(0.055f, 0.07f, 0.095f, 0.94f)) } };
            fieldStyle = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        }

        private static Texture2D Solid(Color color)
        {
            // A 1 by 1 texture of one colour, stretched as a flat background.
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
    }
}
