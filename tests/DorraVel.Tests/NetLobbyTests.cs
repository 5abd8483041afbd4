/*
 * Starts lobby and room servers from ServerHost on fixed loopback ports and connects real
 * MatchClients to them. Everything is driven from the test thread: Rig.Until calls every
 * registered server Tick and client Poll in turn until a condition holds. EnterRoom follows the
 * client's handoff: wait for the room list, send a request, wait for RoomJoin, drop the lobby
 * connection, then reconnect on the room port it was given. Each test uses its own port numbers,
 * and PortHold keeps whole test runs on one machine from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DorraVel.Common;
using DorraVel.Core;
using DorraVel.Net;
using DorraVel.Server;
using Xunit;

namespace DorraVel.Tests
{
    /// <summary>
    /// The lobby and room servers as the Server program joins them (ServerHost), driven over
    /// 127.0.0.1 by real MatchClients; the test ticks servers and clients the way their owners do.
    /// </summary>
    public class NetLobbyTests
    {
        /// <summary>
        /// Tickets minted with this key pass the servers' check; the forged case signs with another
        /// key.
        /// </summary>
        const string Secret = "lobby-secret";

        /// <summary>
        /// The network tests' fixed ports are used under one lock file, so the online test classes
        /// never run at once, nor do two test runs on this machine (their servers would bind the
        /// same ports and the clients reach the other run's lobby).
        /// </summary>
        internal sealed class PortHold : IDisposable
        {
            /// <summary>
            /// Open with FileShare.None for the hold's lifetime, so any second open fails with
            /// IOException until Dispose.
            /// </summary>
            readonly FileStream _lock;

            public PortHold()
            {
                // Retries every 20 ms; after 120 s the assertion throws out of the constructor and
                // fails the test.
                var sw = Stopwatch.StartNew();
                while (_lock == null)
                {
                    try { _lock = new FileStream(Path.Combine(Path.GetTempPath(), "DorraVel.Tests.ports"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { Assert.True(sw.Elapsed.TotalSeconds < 120, "test ports held by another run"); Thread.Sleep(20); }
                }
            }

            public void Dispose() { _lock.Dispose(); }
        }

        /// <summary>
        /// Owns the port hold, the tick callbacks, and everything to dispose.
        /// </summary>
        sealed class Rig : IDisposable
        {
            /// <summary>
            /// A field initializer, so the hold is taken when the Rig is built and before any
            /// server binds a port.
            /// </summary>
            readonly PortHold _ports = new PortHold();
            readonly List<Action> _ticks = new List<Action>();
            readonly List<IDisposable> _owned = new List<IDisposable>();

            public void Serve(Action tick, IDisposable server) { _ticks.Add(tick); _owned.Add(server); }

            /// <summary>
            /// The client's Poll is registered before Connect so the next Until drives its
            /// handshake; the reject test passes 4 and 6 here to pose as other protocol versions.
            /// </summary>
            public MatchClient Connect(int port, string ticket, int wireVersion = 0)
            {
                var c = new MatchClient { WireVersionOverride = wireVersion };
                _owned.Add(c);
                _ticks.Add(c.Poll);
                c.Connect("127.0.0.1", port, ticket);
                return c;
            }

            /// <summary>Ticks everything until done() holds; fails after a bounded wait.</summary>
            public void Until(Func<bool> done, string what)
            {
                var sw = Stopwatch.StartNew();
                while (!done())
                {
                    // Each wait is bounded at 8 s; ticks run about every 5 ms.
                    Assert.True(sw.ElapsedMilliseconds < 8000, "timed out: " + what);
                    // ToArray iterates a copy, so a callback adding to the tick list does not
                    // break the loop.
                    foreach (var t in _ticks.ToArray()) t();
                    Thread.Sleep(5);
                }
            }

            /// <summary>
            /// Clients and servers are disposed before the port lock is released, so their ports
            /// close before another run can start.
            /// </summary>
            public void Dispose() { foreach (var d in _owned) d.Dispose(); _ports.Dispose(); }
        }

        /// <summary>
        /// Lobby -> room request -> RoomJoin -> a fresh client on the room port, as the lobby's owner
        /// switches connections.
        /// </summary>
        static MatchClient EnterRoom(Rig rig, int lobbyPort, string ticket, Func<MatchClient, bool> request)
        {
            var lobby = rig.Connect(lobbyPort, ticket);
            // The sequence is captured first so only a room list arriving after this connect
            // satisfies the wait.
            int listSeq = lobby.RoomListSeq;
            rig.Until(() => lobby.InLobby && lobby.RoomListSeq > listSeq, "lobby Welcome and room list");
            int joinSeq = lobby.JoinSeq;
            Assert.True(request(lobby));
            // JoinSeq changes on any RoomJoin reply; an empty JoinError marks success.
            rig.Until(() => lobby.JoinSeq != joinSeq, "RoomJoin");
            Assert.Equal("", lobby.JoinError);
            lobby.Dispose();
            // The second connection reuses the same ticket on the port the reply named.
            var room = rig.Connect(lobby.JoinPort, ticket);
            rig.Until(() => room.Joined, "seat in room");
            return room;
        }

        /// <summary>
        /// Seats not marked human are filled by bots.
        /// </summary>
        static int Humans(MatchClient c) { return c.Seats.Count(s => s.Human); }

        [Fact]
        public void Lobby_JwtTickets_CreateJoinSetRoleKick()
        {
            using (var rig = new Rig())
            {
                // The last argument is the first room port; the port-conflict test shows the next
                // port being used when this one is taken.
                LobbyServer lobby = ServerHost.CreateLobby(17000, Secret, TicketMode.Jwt, 17001);
                rig.Serve(lobby.Tick, lobby);
                // Tickets expire 600 s from now.
                long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
                string ticketA = TicketVerifierTests.Jwt("HS256", exp, Secret, 1001, "\"猫王\"");
                string ticketB = TicketVerifierTests.Jwt("HS256", exp, Secret, 1002, "\"小鼠\"");

                // The uid and name must come back as the ticket's claims carry them, non-ASCII
                // text included.
                var a = EnterRoom(rig, 17000, ticketA, c => c.CreateRoom("奶酪房"));
                Assert.Equal(1001, a.MyUid);
                Assert.Equal("猫王", a.MyName);
                Assert.Equal("奶酪房", a.RoomName);
                Assert.True(a.IsHost);

                MatchClient b = EnterRoom(rig, 17000, ticketB, c =>
                {
                    Assert.Equal("奶酪房", c.Rooms.Single().Name);
                    return c.JoinRoom(c.Rooms[0].Id);
                });
                Assert.False(b.IsHost);
                rig.Until(() => Humans(a) == 2, "both in the roster");

                // The host moves b into seat 0, the cat seat, and both b's own seat and the host's
                // roster must show it.
                Assert.True(a.SetRole(b.MySeat, true));
                rig.Until(() => b.MySeat == 0 && a.Seats[0].Name == "小鼠", "host moved b to the cat seat");

                // Seat 0 now holds b, so b is the one kicked.
                Assert.True(a.Kick(0));
                rig.Until(() => b.Kicked, "kick notice");
                Assert.Equal("你被房主移出了房间", b.LastError);
                // The kick is complete only once the host's roster drops to one human and b's
                // connection is closed.
                rig.Until(() => Humans(a) == 1 && !b.Connected, "kicked player gone");
            }
        }

        [Fact]
        public void Lobby_ARoomPortHeldByAnotherProgramIsPassedOver()
        {
            using (var rig = new Rig())
            using (new UdpClient(17101))
            {
                LobbyServer lobby = ServerHost.CreateLobby(17100, Secret, TicketMode.DevHmac, 17101);
                rig.Serve(lobby.Tick, lobby);
                var c = rig.Connect(17100, TicketVerifier.Mint(1, "甲", 600, Secret));
                rig.Until(() => c.InLobby, "lobby Welcome");
                // The first CreateRoom must fail with the port text; the empty prefix always
                // matches, so the second round only checks that a reply arrives.
                foreach (string error in new[] { "房间端口 17101 启动失败", "" })
                {
                    int joinSeq = c.JoinSeq;
                    Assert.True(c.CreateRoom(""));
                    rig.Until(() => c.JoinSeq != joinSeq, "RoomJoin");
                    Assert.StartsWith(error, c.JoinError);
                }
                // The lobby moved on to the next port.
                Assert.Equal(17102, c.JoinPort);
            }
        }

        [Fact]
        public void Room_StartsWhenAllReady_CommandsMoveTheSeatedAgent()
        {
            using (var rig = new Rig())
            {
                LobbyServer lobby = ServerHost.CreateLobby(17020, Secret, TicketMode.DevHmac, 17021);
                rig.Serve(lobby.Tick, lobby);
                var a = EnterRoom(rig, 17020, TicketVerifier.Mint(1, "甲", 600, Secret), c => c.CreateRoom(""));
                var b = EnterRoom(rig, 17020, TicketVerifier.Mint(2, "乙", 600, Secret), c => c.JoinRoom(c.Rooms.Single().Id));

                Assert.True(a.SetReady(true));
                rig.Until(() => a.MyReady && Humans(b) == 2, "a ready in the roster");
                // One ready player does not start the match.
                Assert.False(a.MatchStarted);
                Assert.True(b.SetReady(true));
                rig.Until(() => a.MatchStarted && b.MatchStarted, "match start");

                var move = new AgentCommand { Move = new V3(-1f, 0f, 0f) };   // seat 1 spawns against a wall on +x
                // The command is resent on every pass because the server only moves the seat while
                // commands arrive.
                rig.Until(() => { a.SendCommand(move); return a.SnapshotCount > 0; }, "first snapshot");
                V3 start = a.State.Agents[a.MySeat].Pos;
                rig.Until(() =>
                {
                    a.SendCommand(move);
                    return V3.PlanarDistance(start, a.State.Agents[a.MySeat].Pos) > 1f;
                }, "seated agent moves");
                Assert.Equal("", a.LastError);
            }
        }

        [Fact]
        public void Room_APressInAnEarlierCommandOfOneStepIsKept()
        {
            using (var rig = new Rig())
            {
                // While false, the lobby and its room stop stepping, but clients still poll.
                bool serving = true;
                LobbyServer lobby = ServerHost.CreateLobby(17080, Secret, TicketMode.DevHmac, 17081);
                rig.Serve(() => { if (serving) lobby.Tick(); }, lobby);
                var a = EnterRoom(rig, 17080, TicketVerifier.Mint(1, "甲", 600, Secret), c => c.CreateRoom(""));
                // Seat 0 makes sim.Cat the host's own agent.
                Assert.True(a.SetRole(a.MySeat, true));
                rig.Until(() => a.MySeat == 0, "host in the cat seat");
                Assert.True(a.SetReady(true));
                rig.Until(() => { a.SendCommand(new AgentCommand()); return a.SnapshotCount > 0; }, "first snapshot");
                MatchSim sim = null;
                // The test has a single room, so this captures its sim.
                lobby.ForEachRoom(r => sim = r.Sim);
                rig.Until(() => sim.Cat.ClawCdLeft <= 0f, "no claw cooldown left from bot input");

                // Both commands go out in one client flush and wait for the same server step.
                serving = false;
                a.SendCommand(new AgentCommand { AttackPressed = true });
                a.SendCommand(new AgentCommand());
                // The pause keeps both commands waiting for the same server step; the test passes
                // only if the press in the first one survives the empty second.
                Thread.Sleep(200);
                serving = true;
                rig.Until(() => sim.Cat.ClawCdLeft > 0f, "the cat swings");
            }
        }

        [Fact]
        public void RoomMode_DirectClientStartsWithoutReady()
        {
            using (var rig = new Rig())
            {
                // A room started directly, without a lobby, seats the client and starts with no
                // Ready.
                MatchServer room = ServerHost.CreateRoom(17040, Secret, TicketMode.DevHmac);
                rig.Serve(room.Tick, room);
                var c = rig.Connect(17040, TicketVerifier.Mint(1, "local-rat", 600, Secret));
                rig.Until(() => c.Joined, "seat");
                rig.Until(() => c.MatchStarted && c.SnapshotCount > 0, "start without Ready");
            }
        }

        [Fact]
        public void Room_AClientOnItsSetLocalPortKeepsItsSeatOnASecondHello()
        {
            using (var rig = new Rig())
            {
                MatchServer room = ServerHost.CreateRoom(17120, Secret, TicketMode.DevHmac);
                rig.Serve(room.Tick, room);
                // A fixed LocalPort, so binding that port again must throw, which proves the
                // client owns it.
                var c = new MatchClient { LocalPort = 17121 };
                rig.Serve(c.Poll, c);
                c.Connect("127.0.0.1", 17120, TicketVerifier.Mint(1, "甲", 600, Secret));
                rig.Until(() => c.Joined && c.MatchStarted, "seat and start");
                Assert.Throws<SocketException>(() => new UdpClient(17121));

                int seat = c.MySeat, lobbySeq = c.LobbySeq;
                // Clearing the private _helloSent flag makes the client send Hello again from the
                // same port; the room must keep its seat instead of adding a second human.
                typeof(MatchClient).GetField("_helloSent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, false);
                rig.Until(() => c.LobbySeq != lobbySeq, "the roster after a retried Hello");
                Assert.Equal((seat, 1, 1), (c.MySeat, Humans(c), room.HumanCount));
                c.Dispose();
                // Disposing the client must free its seat on the server.
                rig.Until(() => room.HumanCount == 0, "the seat freed on disconnect");
            }
        }

        [Fact]
        public void Command_NoTargetIdsArriveAsMinusOne()
        {
            // A serialization round trip with no sockets.
            var w = new LiteNetLib.Utils.NetDataWriter();
            NetSerialize.WriteCommand(w, 7, new AgentCommand { TargetId = -1, AttackTargetId = -1 });
            var r = new LiteNetLib.Utils.NetDataReader(w);
            // Skips the leading byte WriteCommand puts ahead of the tick; ReadCommand starts after
            // it.
            r.GetByte();
            AgentCommand cmd = NetSerialize.ReadCommand(r, out int tick);
            Assert.Equal((7, -1, -1), (tick, cmd.TargetId, cmd.AttackTargetId));
        }

        [Fact]
        public void BadTicketAndWrongVersion_ComeBackAsRejectText()
        {
            using (var rig = new Rig())
            {
                LobbyServer lobby = ServerHost.CreateLobby(17060, Secret, TicketMode.DevHmac, 17061);
                MatchServer room = ServerHost.CreateRoom(17070, Secret, TicketMode.DevHmac);
                rig.Serve(lobby.Tick, lobby);
                rig.Serve(room.Tick, room);
                // The same uid and name are signed with the right key and with a wrong one.
                string good = TicketVerifier.Mint(3, "丙", 600, Secret), forged = TicketVerifier.Mint(3, "丙", 600, "guess");
                // Forged tickets go to both servers; version 4 goes to the lobby and version 6 to
                // the room, and the texts name server v5.
                var cases = new[]
                {
                    (rig.Connect(17060, forged), "鉴权失败：票据签名不符"),
                    (rig.Connect(17060, good, 4), "大厅与服务端协议版本不一致（服务端 v5 / 客户端 v4）"),
                    (rig.Connect(17070, forged), "鉴权失败：票据签名不符"),
                    (rig.Connect(17070, good, 6), "客户端与服务端协议版本不一致（服务端 v5 / 客户端 v6）"),
                };
                // Waits until every client holds some error; StartsWith allows extra text after
                // the expected prefix.
                rig.Until(() => cases.All(k => k.Item1.LastError != ""), "all rejects");
                foreach (var (client, text) in cases)
                {
                    Assert.StartsWith(text, client.LastError);
                    Assert.False(client.Authed);
                }
                // No rejected client may take a room seat.
                Assert.Equal(0, room.HumanCount);
            }
        }
    }
}
