/*
 * Drives the lobby side of the client. Awake builds the lobby UI and wires its callbacks to a
 * MatchClient that may be null. Login gets a ticket from the account site and then connects to the
 * lobby port, and Update polls the client every frame to follow room joins, kicks and the match
 * start. Switching server means disposing the client and making a new one with the same ticket.
 * Once a match starts inside a room, the client passes to a new match object and this object
 * destroys itself.
 */
using DorraVel.Art;
using DorraVel.Net;
using UnityEngine;

namespace DorraVel.Game
{
    /// <summary>
    /// 联机大厅的持有者（"[DorraVel] Lobby"）：建 LobbyUi、登录换票据、持有大厅 / 房间连接，
    /// 直到对局（CyberMatchBootstrap）接手客户端。
    /// </summary>
    public sealed class GameBootstrap : MonoBehaviour
    {
        // 启动设置：首个大厅之前由启动方设定，之后每个新大厅沿用。
        public static string LobbyHost = "127.0.0.1";
        public static int LobbyPort = LobbyServer.DefaultPort;
        public static string AccountUrl = "http://127.0.0.1:8580";

        LobbyUi _ui;
        MatchClient _client;
        bool _busy;
        string _ticket;
        int _joinSeq;

        void Awake()
        {
            _ui = LobbyUi.Create(transform);
            _ui.RestorePrefs();
            _ui.OnLogin = Login;
            _ui.OnDisconnect = Disconnect;
            // The null-conditional calls make these buttons do nothing while no client exists,
            // such as before login or after Disconnect.
            _ui.OnReady = ready => _client?.SetReady(ready);
            _ui.OnSolo = StartSolo;
            _ui.OnCreateRoom = name => _client?.CreateRoom(name);
            _ui.OnJoinRoom = id => _client?.JoinRoom(id);
            _ui.OnRefreshRooms = () => _client?.RequestRoomList();
            _ui.OnLeaveRoom = () => Connect(LobbyPort);
            _ui.OnKick = seat => _client?.Kick(seat);
            _ui.OnSetRole = (seat, wantCat) => _client?.SetRole(seat, wantCat);
        }

        void Login(string user, string pass)
        {
            var acc = GetComponent<LorvaroAccountClient>();
            if (acc == null) acc = gameObject.AddComponent<LorvaroAccountClient>();
            acc.BaseUrl = AccountUrl;
            // Any previous connection is dropped before signing in again; _busy then stays set
            // until the lobby connection authenticates or fails.
            Disconnect();
            _busy = true;
            StartCoroutine(acc.Login(user, pass, s =>
            {
                _ticket = s.Ticket;
                _ui.ClearPassword();
                _ui.SetTicketNote("票据 · " + s.Username + "（uid " + s.Uid + "）· " + (s.ExpiresIn / 60) + " 分钟有效", CyberPalette.Cyan);
                Connect(LobbyPort);
            }, e =>
            {
                _busy = false;
                _ui.PushLog("登录失败：" + e);
            }));
        }

        /// <summary>MatchClient 没有断开，换连接 = 丢掉旧客户端、新建一个，同一票据再握手。</summary>
        void Connect(int port)
        {
            if (_client != null) _client.Dispose();
            _client = new MatchClient();
            // Recording the fresh client's JoinSeq means Update reacts only to join results that
            // arrive after this connect.
            _joinSeq = _client.JoinSeq;
            _busy = true;
            _client.Connect(LobbyHost, port, _ticket);
        }

        void Disconnect()
        {
            if (_client != null) _client.Dispose();
            _client = null;
            _busy = false;
        }

        void StartSolo()
        {
            Disconnect();
            new GameObject("[DorraVel] Match").AddComponent<CyberMatchBootstrap>();
            Destroy(gameObject);
        }

        void Update()
        {
            if (_client != null)
            {
                // LobbyUi never polls; Hello goes out from inside Poll.
                _client.Poll();
                // Busy clears once the handshake succeeds, or once the connection is down with an
                // error recorded.
                if (_busy && (_client.Authed || !_client.Connected && !string.IsNullOrEmpty(_client.LastError))) _busy = false;

                if (_client.JoinSeq != _joinSeq)
                {
                    _joinSeq = _client.JoinSeq;
                    // A changed JoinSeq with port 0 is a refused join, so only the error is logged
                    // and the current connection stays.
                    if (_client.JoinPort == 0) _ui.PushLog(_client.JoinError);
                    else Connect(_client.JoinPort);
                }
                else if (_client.Kicked)
                {
                    _ui.PushLog(_client.LastError);
                    Connect(LobbyPort);
                }
                else if (_client.InRoom && _client.MatchStarted)
                {
                    HandOff();
                    return;
                }
            }
            _ui.Client = _client;
            _ui.Busy = _busy;
        }

        /// <summary>AdoptClient 只在 Awake 之前有效，所以先建未激活的对象。客户端从此归对局所有。</summary>
        void HandOff()
        {
            var go = new GameObject("[DorraVel] Match");
            go.SetActive(false);
            // The client is adopted while the object is inactive and then nulled here, so
            // OnDestroy below does not dispose the connection the match now owns.
            go.AddComponent<CyberMatchBootstrap>().AdoptClient(_client);
            _client = null;
            _ui.Client = null;
            go.SetActive(true);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (_client != null) _client.Dispose();
        }
    }
}
