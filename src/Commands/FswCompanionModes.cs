namespace LorriVel.Commands;

/// <summary>
/// Values match the fswCompanionMoveMode attribute: 0 Follow, 1 Stay, 2 Wander.
/// </summary>
public enum FswCompanionMoveMode
{
    Follow = 0
}

/// <summary>
/// Values match the fswCompanionStance attribute. Assist is the stance the dialog calls Protective.
/// </summary>
public enum FswCompanionStance
{
    Passive = 0,
    Defend = 1,
    Aggressive = 2,
    Assist = 3
}

/// <summary>
/// Values match the fswCompanionPvpMode attribute: 0 PVE, 1 PVP.
/// </summary>
public enum FswCompanionPvpMode
{
    Off = 0
}
