/*
 * Constants and types for the network protocol: connection modes, opcodes, room commands and
 * ticket modes.
 */
namespace DorraVel.Net;

/// <summary>当前联机模式：未连接 / 大厅 / 房间。</summary>
public static class NetMode
{
    /// <summary>
    /// Because a byte defaults to 0, which is Lobby, an uninitialised mode field reads as Lobby
    /// rather than None.
    /// </summary>
    public const byte None  = 255;
    public const byte Lobby = 0;
    public const byte Room  = 1;
}

/// <summary>
/// 联机协议操作码。帧格式：<c>byte opcode + payload</c>。
/// </summary>
public enum NetOp : byte
{
    // client → server
    Hello       = 1,
    /// <summary>
    /// The opcode values interleave directions, so the numeric order does not follow the grouping
    /// shown here.
    /// </summary>
    Command     = 4,

    // server → client
    Welcome     = 2,
    Reject      = 3,
    Snapshot    = 5,
    MatchEnd    = 6,
    Events      = 7,
    Lobby       = 8,
    Ready       = 9,
    RoomCmd     = 10,
    RoomList    = 11,
    RoomJoin    = 12,

    // Host 指令
    Kick        = 13,
    SetRole     = 14,
}

public static class NetProtocol
{
    public const int WireVersion = 5;
}

/// <summary>房间列表中的一项。</summary>
public struct RoomInfo
{
    /// <summary>
    /// One room-list entry: its Humans and Seats counts and Started flag describe the room.
    /// </summary>
    public int    Id;
    public string Name;
    public int    Humans;
    public int    Seats;
    public bool   Started;
}

/// <summary>RoomCmd 的子指令。</summary>
public static class RoomOps
{
    public const byte Create  = 1;
    public const byte Join    = 2;
    public const byte Refresh = 3;
}

public enum TicketMode
{
    DevHmac = 0, // 本地调试：共享密钥校验
    Jwt     = 1, // 生产：JWT 票据
}
