/*
 * Declares the shared enumerations of the game core: factions, player commands, unit orders,
 * reasons a build placement is blocked, resource kinds, entity roles, terrain and map props. Each
 * member takes an implicit value from zero in declaration order.
 */
namespace Strategy.Core
{
    public enum Faction
    {
        Frontier,
        Aegis,
        Mire
    }

    public enum CommandKind
    {
        Move,
        AttackMove,
        Attack,
        Gather,
        Stop,
        Train,
        Build,
        Surrender,
        Rally,
        CancelProduction,
        ReturnCargo
    }

    public enum OrderKind
    {
        Idle,
        Move,
        AttackMove,
        Attack,
        Gather,
        ReturnCargo
    }

    /// <summary>
    /// None comes first, so it is value 0 and the default of any unset field of this type.
    /// </summary>
    public enum BuildBlock
    {
        None,
        InvalidDefinition,
        OutsideMap,
        Unseen,
        Water,
        Lava,
        Terrain,
        Prop,
        Resource,
        Building,
        Unit,
        Height
    }

    public enum ResourceKind
    {
        Minerals,
        Gas
    }

    public enum EntityRole
    {
        Worker,
        Soldier,
        Ranged,
        Headquarters,
        Production,
        Tower,
        Resource
    }

    /// <summary>
    /// Inserting or reordering members shifts later values; for example Lava is 10 because it sits
    /// eleventh.
    /// </summary>
    public enum TerrainKind
    {
        Mud,
        Snow,
        Soil,
        Scorched,
        Clay,
        Sand,
        Asphalt,
        Water,
        Stone,
        Ashes,
        Lava,
        Grass,
        DarkGrass,
        MuddyGrass,
        DarkSoil
    }

    public enum PropKind
    {
        Oak,
        Pine,
        Birch,
        DeadTree,
        AlienTree,
        Boulder,
        RockCluster,
        StoneRuins,
        BrokenArch,
        IndustrialRuins,
        GiantSkeleton
    }
}
