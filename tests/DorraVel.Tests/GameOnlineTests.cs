/*
 * Runs the game's online flow against real servers in the same process. A static constructor
 * starts the account site once, on a free port, for the whole class. Each test starts a lobby with
 * its rooms, or a single room, whose Tick runs on a background Ticker thread. The test then drives
 * the game UI by clicks and engine steps, polling with Until. Dispose resets EngineHost, which
 * destroys the lobby or match and its client, and then releases the held ports. The Engine
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using DorraVel.Common;
using DorraVel.Game;
using DorraVel.Net;
using DorraVel.Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DorraVel.Tests
{
    [Collection("Engine")]
    public class GameOnlineTests : IDisposable
    {
        const string Secret = "game-online-secret";
        /// <summary>
        /// Picks the first port from 17590 to 17599 that has no active TCP listener when the class
        /// is first used; First throws if all ten are taken.
        /// </summary>
        static readonly int SitePort = Enumerable.Range(17590, 10).First(p => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == p));
        readonly NetLobbyTests.PortHold _ports = new NetLobbyTests.PortHold();

        public void Dispose()
        {
            // Destroys the lobby or the match, which disposes the client it holds.
            EngineHost.Reset();
            _ports.Dispose();
        }

        /// <summary>
        /// The account-site stand-in, started once for the class and shared by its tests, on a port
        /// no other test run holds (it listens until the process ends).
        /// </summary>
        static GameOnlineTests()
        {
            string[] args = { "--port", SitePort.ToString(), "--secret", Secret };   // read first: a thread reading a static waits for this constructor
            new Thread(() =>
            {
                try { DorraVel.AccountSite.Program.Main(args); }
                catch (HttpListenerException) { }   // port taken after all: the logins fail, not the test run
            }) { IsBackground = true }.Start();
            // Waits up to 400 × 25 ms = 10 s for the site to start listening, and carries on
            // either way.
            for (int i = 0; i < 400 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == SitePort); i++) Thread.Sleep(25);
        }

        /// <summary>Runs a server's Tick on its own thread, as the server program's loop does.</summary>
        sealed class Ticker : IDisposable
        {
            readonly Thread _thread;
            /// <summary>
            /// volatile so the loop thread sees the stop set by Dispose.
            /// </summary>
            volatile bool _run = true;

            public Ticker(Action tick, Action dispose)
            {
                // Ticks about every 20 ms until stopped, then disposes the server on that same
                // thread; Dispose joins the thread, so the server is already disposed when a using
                // block ends.
                _thread = new Thread(() => { while (_run) { tick(); Thread.Sleep(20); } dispose(); }) { IsBackground = true };
                _thread.Start();
            }

            public void Dispose()
            {
                _run = false;
                _thread.Join();
            }
        }

        /// <summary>The lobby and its rooms, composed as the server program composes them.</summary>
        static Ticker Lobby(int port, int roomBase)
        {
            // Each test gives its lobby and roomBase their own ports (17500/17510, 17530/17540),
            // so the servers of different tests do not share ports.
            LobbyServer lobby = ServerHost.CreateLobby(port, Secret, TicketMode.Jwt, roomBase);
            return new Ticker(lobby.Tick, lobby.Dispose);
        }

        /// <summary>
        /// Returns false once the deadline passes, so callers wrap it in Assert.True with a
        /// message. Each round steps the engine by 1/60 s and sleeps 5 ms, giving the server
        /// threads time to run.
        /// </summary>
        static bool Until(Func<bool> done, float seconds = 10f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                EngineHost.Step(1f / 60f);
                Thread.Sleep(5);
            }
            return true;
        }

        static T Named<T>(string name) where T : Component
        {
            // Returns the first active object with that name; First throws if there is none.
            return EngineHost.AllObjects.First(o => o.name == name && o.activeInHierarchy).GetComponent<T>();
        }

        static void Login(string user, string pass)
        {
            // Both addresses are set before NewLobby builds the lobby and the fields are filled.
            GameBootstrap.LobbyHost = "127.0.0.1";
            GameBootstrap.AccountUrl = "http://127.0.0.1:" + SitePort;
            GameSoloTests.NewLobby();
            Named<InputField>("UserField").text = user;
            Named<InputField>("PassField").text = pass;
            GameSoloTests.Click("BtnLogin");
        }

        [Fact]
        public void Login_lobby_rooms_and_ready_hand_the_client_to_an_online_match()
        {
            using (Lobby(17500, 17510))
            {
                GameBootstrap.LobbyPort = 17500;
                Login("alice", "alice123");
                var ui = GameSoloTests.Find<LobbyUi>();
                Assert.True(Until(() => ui.Client != null && ui.Client.InLobby), "in the lobby");
                // A successful login empties the password field and names the user in ConnNote.
                Assert.Equal("", Named<InputField>("PassField").text);
                Assert.Contains("alice", Named<Text>("ConnNote").text);

                // A refused join (a room that is gone) keeps the lobby and logs the reason.
                ui.OnJoinRoom(99);
                Assert.True(Until(() => Named<Text>("LogBody").text.Contains("房间不存在")));
                Assert.True(ui.Client.InLobby);

                GameSoloTests.Click("BtnCreate");
                Assert.True(Until(() => ui.Client != null && ui.Client.Joined), "seated in the new room");
                GameSoloTests.Click("BtnLeave");
                // After leaving, the room is still listed in the lobby, so BtnJoin below has a
                // room to join.
                Assert.True(Until(() => ui.Client != null && ui.Client.InLobby && ui.Client.Rooms.Count == 1), "back in the lobby");
                GameSoloTests.Click("BtnJoin");
                Assert.True(Until(() => ui.Client != null && ui.Client.Joined), "seated again");
                var client = ui.Client;
                GameSoloTests.Click("BtnReady");

                CyberMatchBootstrap boot = null;
                // boot is assigned inside the lambda so the found bootstrap can be checked
                // afterwards; five agents means snapshots have arrived.
                Assert.True(Until(() => (boot = GameSoloTests.Find<CyberMatchBootstrap>()) != null && boot.State.Agents.Count == 5), "match with snapshots");
                Assert.Null(GameSoloTests.Find<GameBootstrap>());
                Assert.Equal(MatchMode.Client, boot.Mode);
                // The match bootstrap takes over the same client object that was seated in the
                // room.
                Assert.Same(client, boot.Client);
                Assert.True(client.MySeat >= 0);
                Assert.Equal(client.MySeat, boot.Possessed);

                // Commands reach the authoritative server and come back in its snapshots.
                var me = boot.State.Agents[boot.Possessed];
                V3 start = me.Pos;
                // Holds W through the engine's key state until the server's snapshots show the
                // possessed agent moved more than 1 unit in the plane, then releases it.
                EngineHost.SetKey(KeyCode.W, true);
                Assert.True(Until(() => (boot.State.Agents[boot.Possessed].Pos - start).PlanarMagnitude > 1f), "moved by the server");
                EngineHost.SetKey(KeyCode.W, false);
            }
        }

        [Fact]
        public void A_player_kicked_by_the_host_is_back_in_the_lobby()
        {
            using (Lobby(17530, 17540))
            {
                GameBootstrap.LobbyPort = 17530;
                // The host is a bare client: create, then move to the room port as the lobby says.
                string bobTicket = TicketVerifierTests.Jwt("HS256", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, Secret, 1002, "\"bob\"");
                var bob = new MatchClient();
                bob.Connect("127.0.0.1", 17530, bobTicket);
                Login("alice", "alice123");
                var ui = GameSoloTests.Find<LobbyUi>();
                // This client is not driven by the engine, so each round polls it by hand.
                Assert.True(Until(() => { bob.Poll(); return bob.InLobby && ui.Client != null && ui.Client.InLobby; }));
                bob.CreateRoom("bob");
                Assert.True(Until(() => { bob.Poll(); return bob.JoinPort > 0; }));
                // The lobby reports the new room's port, and the client reconnects there with the
                // same ticket.
                int port = bob.JoinPort;
                bob.Dispose();
                bob = new MatchClient();
                bob.Connect("127.0.0.1", port, bobTicket);
                try
                {
                    Assert.True(Until(() => { bob.Poll(); return bob.Joined && ui.Client.Rooms.Count == 1; }));
                    GameSoloTests.Click("BtnJoin");
                    // The test user joins the room, which gives it two human seats.
                    Assert.True(Until(() => { bob.Poll(); return ui.Client != null && ui.Client.Joined && bob.Seats.Count(x => x.Human) == 2; }));
                    bob.Kick(ui.Client.MySeat);
                    Assert.True(Until(() => { bob.Poll(); return ui.Client != null && ui.Client.InLobby; }), "back in the lobby");
                    Assert.Contains("移出", Named<Text>("LogBody").text);
                }
                finally
                {
                    // Runs even when an assert fails; the first client was already disposed before
                    // the reconnect.
                    bob.Dispose();
                }
            }
        }

        [Fact]
        public void A_wrong_password_logs_the_sites_error_and_stays_offline()
        {
            Login("alice", "nope");
            var ui = GameSoloTests.Find<LobbyUi>();
            Assert.True(Until(() => Named<Text>("LogBody").text.Contains("账号或密码错误")));
            // One more step after the error is logged, then the checks that no client was made and
            // the login button is usable again.
            EngineHost.Step(1f / 60f);
            Assert.Null(ui.Client);
            Assert.False(ui.Busy);
            Assert.True(Named<Button>("BtnLogin").interactable);
        }

        [Fact]
        public void A_direct_start_with_a_dev_ticket_is_seated_and_its_match_runs()
        {
            EngineHost.Reset();
            // A single room server with no lobby, using DevHmac tickets; the bootstrap below is
            // given the same secret.
            MatchServer room = ServerHost.CreateRoom(17520, Secret, TicketMode.DevHmac);
            using (new Ticker(room.Tick, room.Dispose))
            {
                // A scene object: its fields are set before Awake.
                var go = new GameObject("Match");
                go.SetActive(false);
                var boot = go.AddComponent<CyberMatchBootstrap>();
                boot.Mode = MatchMode.Client;
                boot.ServerHost = "127.0.0.1";
                boot.ServerPort = 17520;
                boot.DevTicketSecret = Secret;
                go.SetActive(true);
                Assert.True(Until(() => boot.Client.Joined && boot.State.Agents.Count == 5), "seated");
                Assert.Equal(boot.Client.MySeat, boot.Possessed);
                // The room's tick count, as seen in snapshots, must rise by more than 30.
                int tick = boot.State.Tick;
                Assert.True(Until(() => boot.State.Tick > tick + 30), "the match runs");
            }
        }
    }
}
