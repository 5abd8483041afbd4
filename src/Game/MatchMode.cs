namespace DorraVel.Game;

/// <summary>
/// Execution authority of a running match: either a self-contained local simulation
/// or a thin client driven by an authoritative server.
/// </summary>
public enum MatchMode
{
    /// <summary>Self-contained single-player mode: the local simulation advances.</summary>
    Local = 0,
    /// <summary>Thin client: state comes from an authoritative server.</summary>
    Client = 1,
}
