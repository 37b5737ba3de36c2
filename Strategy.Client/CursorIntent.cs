namespace Strategy.Client;

/// <summary>Contextual command feedback without adding cursor-only commands to the protocol.</summary>
public enum CursorIntent
{
    /// <summary>
    /// These are display hints only and are never sent as commands.
    /// </summary>
    Normal,
    Select,
    Move,
    Attack,
    Gather,
    Rally,
    Build,
    Blocked,
    ReturnCargo,
}
