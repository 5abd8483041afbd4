/*
 * Builds the two server setups: a lobby whose room factory creates match servers on the ports it
 * passes in, sharing its secret and ticket mode; or a single room server that starts without
 * waiting for Ready.
 */
using DorraVel.Net;

namespace DorraVel.Server
{
    /// <summary>
    /// Server/Host 的组装：大厅 + 每房一个对局服（同一密钥、同一票据模式），或直启用的单个对局服。
    /// </summary>
    public static class ServerHost
    {
        public static LobbyServer CreateLobby(int port, string secret, TicketMode mode, int roomPortBase = LobbyServer.BaseRoomPort)
        {
            return new LobbyServer(port, secret, mode,
                (roomPort, roomName) => new MatchServer(roomPort, secret, ticketMode: mode, roomName: roomName),
                LobbyServer.MaxRooms, roomPortBase);
        }

        /// <summary>直启客户端不发 Ready：有人入座即开局。</summary>
        public static MatchServer CreateRoom(int port, string secret, TicketMode mode)
        {
            return new MatchServer(port, secret, ticketMode: mode) { RequireReady = false };
        }
    }
}
