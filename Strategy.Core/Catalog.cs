/*
 * Defines the fixed table of unit, building and resource statistics, filled once by the static
 * constructor and looked up by integer id. Each faction gets the same six roles from one template,
 * differing only by a hit-point bonus and a shield value; two resource entries are added after
 * them. CanProduce decides which building trains which unit. ContentSignature hashes every catalog
 * field in registration order, together with the map terrain and prop tables, into one hex string,
 * so processes can refuse mismatched content. BuildPlacement pairs a placement result with a
 * position.
 */
using System;
using System.Collections.Generic;

namespace Strategy.Core
{
    /// <summary>
    /// Speed and CollisionRadius are in 1/256 of a cell (per tick for Speed), Range in cells,
    /// TrainTicks and AttackTicks in simulation ticks (60 per second).
    /// </summary>
    public sealed class EntityDefinition
    {
        public int Id;
        public string Name;
        public Faction Faction;
        public EntityRole Role;
        public ResourceKind ResourceKind;
        /// <summary>
        /// Zero means the stat does not apply. Units leave Footprint at 0, buildings leave Speed
        /// and CollisionRadius at 0, and workers, headquarters and production buildings have no
        /// Damage or Range.
        /// </summary>
        public int Hp, Shield, Cost, GasCost, TrainTicks, Damage, Range, AttackTicks, Speed, CollisionRadius, Footprint;
        public bool IsBuilding => Role == EntityRole.Headquarters || Role == EntityRole.Production || Role == EntityRole.Tower;
    }

    public static class Catalog
    {
        /// <summary>
        /// definitions serves lookups, while all keeps registration order, which ContentSignature
        /// needs for a stable hash.
        /// </summary>
        private static readonly Dictionary<int, EntityDefinition> definitions = new Dictionary<int, EntityDefinition>();
        private static readonly List<EntityDefinition> all = new List<EntityDefinition>();

        static Catalog()
        {
            // Frontier: sturdy and plain; Aegis: shields on everything; Mire: cheaper, regenerates.
            Add(Faction.Frontier, "Dělník", "Voják", "Střelec", "Velitelství", "Kasárna", "Strážní věž", 0, 0);
            Add(Faction.Aegis, "Akolyta", "Paladin", "Mág", "Svatyně", "Chrám", "Obelisk", -10, 20);
            Add(Faction.Mire, "Larva", "Drápač", "Plivač", "Líheň", "Úl", "Trnová věž", -5, 0);
            Register(new EntityDefinition { Id = 100, Name = "Minerály", Role = EntityRole.Resource, ResourceKind = ResourceKind.Minerals, Hp = 4500, Footprint = 1 });
            Register(new EntityDefinition { Id = 101, Name = "Geoplyn", Role = EntityRole.Resource, ResourceKind = ResourceKind.Gas, Hp = 10000, Footprint = 1 });
        }

        /// <summary>
        /// Every stat except hit points and shield is the same for all factions. Hp adds hpBonus
        /// times 1, 2, 1, 20, 10 and 5 for worker, soldier, ranged, headquarters, production and
        /// tower. Shield is halved with integer division for workers and multiplied by 5, 3 and 2
        /// for the three buildings. Example: Aegis, with -10 and 20, gets a 30 hp, 10 shield worker
        /// and a 1300 hp, 100 shield headquarters.
        /// </summary>
        private static void Add(Faction faction, string worker, string soldier, string ranged, string headquarters, string production, string tower, int hpBonus, int shield)
        {
            Register(new EntityDefinition { Id = Id(faction, EntityRole.Worker), Name = worker, Faction = faction, Role = EntityRole.Worker, Hp = 40 + hpBonus, Shield = shield / 2, Cost = 50, TrainTicks = 600, Speed = 22, CollisionRadius = 64 });
            Register(new EntityDefinition { Id = Id(faction, EntityRole.Soldier), Name = soldier, Faction = faction, Role = EntityRole.Soldier, Hp = 90 + hpBonus * 2, Shield = shield, Cost = 75, TrainTicks = 900, Damage = 8, Range = 1, AttackTicks = 45, Speed = 20, CollisionRadius = 72 });
            Register(new EntityDefinition { Id = Id(faction, EntityRole.Ranged), Name = ranged, Faction = faction, Role = EntityRole.Ranged, Hp = 60 + hpBonus, Shield = shield, Cost = 100, GasCost = 25, TrainTicks = 1080, Damage = 7, Range = 5, AttackTicks = 60, Speed = 18, CollisionRadius = 72 });
            Register(new EntityDefinition { Id = Id(faction, EntityRole.Headquarters), Name = headquarters, Faction = faction, Role = EntityRole.Headquarters, Hp = 1500 + hpBonus * 20, Shield = shield * 5, Cost = 400, TrainTicks = 3600, Footprint = 3 });
            Register(new EntityDefinition { Id = Id(faction, EntityRole.Production), Name = production, Faction = faction, Role = EntityRole.Production, Hp = 1000 + hpBonus * 10, Shield = shield * 3, Cost = 150, TrainTicks = 1800, Footprint = 2 });
            Register(new EntityDefinition { Id = Id(faction, EntityRole.Tower), Name = tower, Faction = faction, Role = EntityRole.Tower, Hp = 500 + hpBonus * 5, Shield = shield * 2, Cost = 125, TrainTicks = 1200, Damage = 10, Range = 6, AttackTicks = 50, Footprint = 1 });
        }

        private static void Register(EntityDefinition definition)
        {
            // Dictionary.Add throws on a repeated id, so a collision fails the static constructor
            // instead of overwriting an entry.
            definitions.Add(definition.Id, definition);
            all.Add(definition);
        }

        public static IEnumerable<EntityDefinition> All => all;

        /// <summary>
        /// The faction value goes in the tens and the role value in the units, so faction 2 with
        /// role 3 gives 23.
        /// </summary>
        public static int Id(Faction faction, EntityRole role) => (int)faction * 10 + (int)role;

        public static EntityDefinition Get(int id)
        {
            // Throws for an unknown id; TryGet is the form that does not throw.
            if (!definitions.TryGetValue(id, out EntityDefinition definition)) throw new ArgumentException("Neznámá jednotka nebo budova.");
            return definition;
        }

        public static bool TryGet(int id, out EntityDefinition definition) => definitions.TryGetValue(id, out definition);

        /// <summary>A headquarters trains workers and a production building soldiers and ranged units, of its own faction.</summary>
        public static bool CanProduce(EntityDefinition building, EntityDefinition unit)
        {
            if (building == null || unit == null || building.Faction != unit.Faction) return false;
            // A headquarters trains only workers, and a production building only soldiers and
            // ranged units. Towers, units and resources train nothing.
            return building.Role == EntityRole.Headquarters ? unit.Role == EntityRole.Worker : building.Role == EntityRole.Production && (unit.Role == EntityRole.Soldier || unit.Role == EntityRole.Ranged);
        }

        /// <summary>
        /// Any faction other than Frontier or Aegis gets the third name.
        /// </summary>
        public static string FactionName(Faction faction) => faction == Faction.Frontier ? "Hraničáři" : faction == Faction.Aegis ? "Strážci" : "Slizáci";
    }

    public readonly struct BuildPlacement
    {
        public readonly BuildBlock Reason;
        public readonly int X, Y;
        public BuildPlacement(BuildBlock reason, int x, int y) { Reason = reason; X = x; Y = y; }
        /// <summary>
        /// A placement is allowed only when no blocking reason is set; X and Y are carried with
        /// either outcome.
        /// </summary>
        public bool Allowed => Reason == BuildBlock.None;
    }

    /// <summary>
    /// A digest of the rules' content, the same in every process: peers and replays with another
    /// catalog or map table are refused.
    /// </summary>
    public static class ContentSignature
    {
        /// <summary>
        /// Computed once, when the type is first used.
        /// </summary>
        public static readonly string Value = Compute();

        private static string Compute()
        {
            StateHasher hasher = new StateHasher();
            // Every field is hashed in a fixed order, so changing any stat, any name or the
            // registration order changes the digest.
            foreach (EntityDefinition d in Catalog.All)
            {
                hasher.Add(d.Id); hasher.Add(d.Name); hasher.Add((int)d.Faction); hasher.Add((int)d.Role); hasher.Add((int)d.ResourceKind); hasher.Add(d.Hp); hasher.Add(d.Shield); hasher.Add(d.Cost); hasher.Add(d.GasCost); hasher.Add(d.TrainTicks);
                hasher.Add(d.Damage); hasher.Add(d.Range); hasher.Add(d.AttackTicks); hasher.Add(d.Speed); hasher.Add(d.CollisionRadius); hasher.Add(d.Footprint);
            }
            foreach (string name in MapTypes.TerrainNames) hasher.Add(name);
            for (int kind = 0; kind < MapTypes.PropNames.Length; kind++)
            {
                // Each index into PropNames is cast to a PropKind to get that kind's footprint,
                // which is hashed together with its name.
                MapTypes.Footprint(new MapProp { Kind = (PropKind)kind }, out int width, out int height);
                hasher.Add(MapTypes.PropNames[kind]); hasher.Add(width); hasher.Add(height);
            }
            // Formatted as lowercase hexadecimal, padded to at least 16 digits.
            return hasher.Value.ToString("x16");
        }
    }
}
