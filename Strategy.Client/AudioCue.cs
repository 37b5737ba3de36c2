namespace Strategy.Client;

/// <summary>Semantic sound stimuli. Gameplay names events; audio selects sounds.</summary>
public enum AudioCue
{
    Select,
    Command,
    Error,
    Interface,
    Camera,
    Group,
    Build,
    Train,
    Stop,
    /// <summary>
    /// Attack and destroy cues are split by faction, so each faction can use its own sounds.
    /// </summary>
    AttackHuman,
    AttackMagic,
    AttackMire,
    Harvest,
    Ready,
    Warning,
    Victory,
    Defeat,
    DestroyHuman,
    DestroyMagic,
    DestroyMire,
}

/// <summary>Independent mix volumes.</summary>
public enum AudioCategory
{
    /// <summary>
    /// Each category has its own volume, set apart from the others.
    /// </summary>
    Harvest,
    Combat,
    Interface,
    Important,
}
