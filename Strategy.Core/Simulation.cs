/*
 * Runs a tick-based strategy match on integer state held in a GameState. Apply changes that state
 * through player commands, and Step advances it by one tick. The first constructor builds a match
 * from a validated MatchSetup by generating the map and spawning bases and resource patches; the
 * second rebuilds the helper indexes around a copied snapshot. Step rebuilds the spatial buckets,
 * runs each live owned entity through construction, order queue, production, combat, harvesting
 * and movement, then removes dead entities, refreshes visibility and checks for victory. The
 * blocked-cell grid is rebuilt lazily whenever navigationDirty is set. Random numbers come from a
 * xorshift state stored inside GameState, and Hash folds that state in with everything else.
 */
using System;
using System.Collections.Generic;

namespace Strategy.Core
{
    public sealed class Simulation
    {
        /// <summary>
        /// Built once over State.Map. Every path query takes the blocked grid as an argument, so
        /// RepathAroundIdle can pass a modified copy without touching this one.
        /// </summary>
        private readonly GridPathfinder pathfinder;
        /// <summary>
        /// Holds one flag per map cell, indexed by Map.Index. It is Map.Impassable plus the
        /// footprints of live buildings and resources. Read it only after RefreshNavigation,
        /// because it is stale while navigationDirty is set.
        /// </summary>
        private readonly bool[] blocked;
        /// <summary>
        /// Marks the cells covered by live resource footprints and is rebuilt together with
        /// blocked. EscapingResource reads it to let a unit that overlaps a patch step back out.
        /// </summary>
        private readonly bool[] resourceCells;
        /// <summary>
        /// Spatial buckets, each covering CombatCellSize by CombatCellSize map cells, stored
        /// row-major with combatWidth columns. Only owned, live entities are added, so neutral
        /// resources never appear here. The buckets are rebuilt at the start of each Step, and
        /// TryStep keeps them current as units move.
        /// </summary>
        private readonly List<EntityState>[] combatCells;
        /// <summary>
        /// Is the map width divided by CombatCellSize, rounded up. A 64-cell map gives (64 + 7) / 8
        /// = 8 columns, and a 65-cell map gives 9.
        /// </summary>
        private readonly int combatWidth;
        private const int CombatCellSize = 8;
        /// <summary>
        /// Is only non-null for custom maps, because ValidateSetup discards CustomMap for
        /// procedural ones. When set, SpawnBase takes start cells from it and skips spawning
        /// default resources.
        /// </summary>
        private readonly MapDocument activeSetupMap;
        /// <summary>
        /// Maps entity Id to entity and must mirror State.Entities. AddEntity inserts into it, and
        /// the removal pass in Step deletes from it.
        /// </summary>
        private readonly Dictionary<int, EntityState> lookup = new Dictionary<int, EntityState>();
        /// <summary>
        /// Starts true so that the first RefreshNavigation fills the blocked and resourceCells
        /// grids.
        /// </summary>
        private bool navigationDirty = true;
        public GameState State { get; private set; }

        public Simulation(MatchSetup setup)
        {
            // Runs before CustomMap is read, because validation can set setup.CustomMap to null
            // for procedural maps.
            ValidateSetup(setup);
            activeSetupMap = setup.CustomMap;
            // The OR with 1 makes the seed odd and therefore nonzero. A xorshift state of zero
            // would return zero forever.
            State = new GameState { RandomState = (uint)(setup.Seed | 1), Map = MapGenerator.Generate(setup) };
            pathfinder = new GridPathfinder(State.Map);
            blocked = new bool[State.Map.Width * State.Map.Height];
            resourceCells = new bool[blocked.Length];
            combatWidth = (State.Map.Width + CombatCellSize - 1) / CombatCellSize;
            combatCells = NewCombatCells(combatWidth * ((State.Map.Height + CombatCellSize - 1) / CombatCellSize));
            // Only bots can have attacks disabled; a human player's NoAttacks flag is ignored.
            foreach (PlayerSetup playerSetup in setup.Players)
                State.Players.Add(new PlayerState { Id = playerSetup.Id, Name = playerSetup.Name, Faction = playerSetup.Faction, AttacksDisabled = playerSetup.IsBot && playerSetup.NoAttacks });
            // After sorting, the spawn index i follows slot Id order rather than list order. It
            // also fixes the order of the AddEntity calls below, and with it every entity Id.
            State.Players.Sort((a, b) => a.Id.CompareTo(b.Id));
            for (int i = 0; i < State.Players.Count; i++) SpawnBase(State.Players[i], i);
            // Custom resources use definition 101 for gas and 100 for every other kind. The
            // patch's Hp stores its remaining amount.
            if (setup.CustomMap != null) foreach (MapResource resource in setup.CustomMap.Resources) AddEntity(-1, resource.Kind == ResourceKind.Gas ? 101 : 100, resource.X * Rules.Scale + 128, resource.Y * Rules.Scale + 128).Hp = resource.Amount;
            if (setup.MapId == MapGenerator.PolypoidInspired)
            {
                // Fills the corners that no player occupies with starting resources. With 2
                // players, corners 2 and 3 get patches.
                for (int i = State.Players.Count; i < 4; i++) SpawnStartingResources(i);
                for (int i = 0; i < MapGenerator.ExpansionMeasurements.GetLength(0); i++)
                {
                    // Each measurement is scaled from a 0–4096 range onto the map's cells and
                    // clamped at least 4 cells from the edges. For example, 2048 on a 64-wide map
                    // gives cell 32.
                    int centerX = Rules.Clamp(MapGenerator.ExpansionMeasurements[i, 0] * State.Map.Width / 4096, 4, State.Map.Width - 5);
                    int centerY = Rules.Clamp(MapGenerator.ExpansionMeasurements[i, 1] * State.Map.Height / 4096, 4, State.Map.Height - 5);
                    // Spawns three definition-100 patches in a row, centred on the expansion
                    // point. Each gets a third of the table value times 1500, so a value of 3
                    // gives 1500 per patch.
                    for (int dx = -1; dx <= 1; dx++) AddEntity(-1, 100, (centerX + dx) * Rules.Scale + 128, centerY * Rules.Scale + 128).Hp = MapGenerator.ExpansionMeasurements[i, 2] * 1500 / 3;
                }
            }
            // Fills Visible before any command arrives, because CheckBuildCell rejects cells the
            // player cannot see.
            UpdateVisibility();
        }

        /// <summary>Builds an immediately usable replay replica without regenerating terrain or replaying commands.</summary>
        public Simulation(GameState snapshot)
        {
            // Works on a copy so that later Steps do not change the caller's snapshot.
            // activeSetupMap stays null, and navigationDirty starts true, so the blocked grid is
            // built on first use. Visibility is taken as stored in the snapshot.
            State = snapshot.Copy();
            pathfinder = new GridPathfinder(State.Map);
            blocked = new bool[State.Map.Width * State.Map.Height];
            resourceCells = new bool[blocked.Length];
            combatWidth = (State.Map.Width + CombatCellSize - 1) / CombatCellSize;
            combatCells = NewCombatCells(combatWidth * ((State.Map.Height + CombatCellSize - 1) / CombatCellSize));
            // Rebuilds the Id index from the copied entity list. A duplicate Id would make
            // Dictionary.Add throw.
            foreach (EntityState entity in State.Entities) lookup.Add(entity.Id, entity);
        }

        private static List<EntityState>[] NewCombatCells(int count)
        {
            List<EntityState>[] cells = new List<EntityState>[count];
            for (int i = 0; i < count; i++) cells[i] = new List<EntityState>();
            return cells;
        }

        /// <summary>
        /// Buckets an entity by its map cell divided by CombatCellSize. For example, cell (20, 10)
        /// on a 64-wide map goes to bucket (10 / 8) * 8 + 20 / 8 = 10. Neutral and dead entities
        /// are left out.
        /// </summary>
        private void IndexCombat(EntityState entity)
        {
            if (entity.Owner >= 0 && entity.Hp > 0) combatCells[(entity.Y / Rules.Scale / CombatCellSize) * combatWidth + entity.X / Rules.Scale / CombatCellSize].Add(entity);
        }

        /// <summary>
        /// Throws ArgumentException on the first failed rule. For non-custom maps it also sets
        /// setup.CustomMap to null when it carries no content, so it changes its argument.
        /// </summary>
        public static void ValidateSetup(MatchSetup setup)
        {
            if (setup == null || setup.Players == null || setup.Players.Count < 2 || setup.Players.Count > Rules.MaximumPlayers)
                throw new ArgumentException("A match needs 2–16 players.");
            if (setup.Width < 32 || setup.Height < 32 || setup.Width > 128 || setup.Height > 128 || setup.HeightLevels < 1 || setup.HeightLevels > 8)
                throw new ArgumentException("Unsupported map dimensions or height level count.");
            var slots = new HashSet<int>();
            if (setup.MapId != "terraces" && setup.MapId != MapGenerator.PolypoidInspired && setup.MapId != "custom") throw new ArgumentException("Unknown map generator.");
            if (setup.MapId == "custom")
            {
                if (setup.CustomMap == null || setup.CustomMap.Width != setup.Width || setup.CustomMap.Height != setup.Height || setup.CustomMap.HeightLevels != setup.HeightLevels) throw new ArgumentException("Custom map metadata mismatch.");
                setup.CustomMap.Validate(true, setup.Players.Count);
            }
            else if (setup.CustomMap != null)
            {
                // A procedural setup may carry a CustomMap object only if its elevation, terrain,
                // resources and props are all null or empty. Otherwise it is rejected.
                if (setup.CustomMap.Elevation != null && setup.CustomMap.Elevation.Length > 0 || (setup.CustomMap.Terrain != null && setup.CustomMap.Terrain.Length > 0) || (setup.CustomMap.Resources != null && setup.CustomMap.Resources.Count > 0) || (setup.CustomMap.Props != null && setup.CustomMap.Props.Count > 0)) throw new ArgumentException("Custom map provided for a procedural map.");
                setup.CustomMap = null;
            }
            // This generator only accepts 64x64 maps with at most four players.
            if (setup.MapId == MapGenerator.PolypoidInspired && (setup.Width != 64 || setup.Height != 64 || setup.Players.Count > 4)) throw new ArgumentException("Four Frontiers requires 64x64 and 2–4 players.");
            foreach (PlayerSetup player in setup.Players)
            {
                // slots.Add returns false for a repeated Id, so duplicate player slots are
                // rejected. Ids must also be below Rules.MaximumPlayers, because they are used as
                // bit positions in Visible and Explored.
                if (player == null || player.Id < 0 || player.Id >= Rules.MaximumPlayers || !slots.Add(player.Id) || player.Faction < 0 || player.Faction > Faction.Mire) throw new ArgumentException("Invalid player slots.");
            }
        }

        /// <summary>
        /// Produces a xorshift32 value with shifts 13, 17 and 5, and writes the new state back to
        /// GameState. Each call changes every later value, so adding or reordering calls changes
        /// later spawns and the hash.
        /// </summary>
        private uint NextRandom()
        {
            uint value = State.RandomState;
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            State.RandomState = value;
            return value;
        }

        /// <summary>
        /// For indexes 0–3 the base goes in a corner 7 cells in: 0 at (7,7), 1 at (w-8,h-8), 2 at
        /// (w-8,7) and 3 at (7,h-8). Indexes 4 and up cycle through four lanes along the edges,
        /// moving 6 cells further in for each round of four.
        /// </summary>
        private void SpawnBase(PlayerState player, int index)
        {
            int width = State.Map.Width, height = State.Map.Height, cellX, cellY;
            if (activeSetupMap != null) { cellX = activeSetupMap.Starts[index].X; cellY = activeSetupMap.Starts[index].Y; }
            else if (index < 4)
            {
                cellX = index == 0 || index == 3 ? 7 : width - 8;
                cellY = index == 0 || index == 2 ? 7 : height - 8;
            }
            else
            {
                // For example, index 4 gives ordinal 0, lane 0 and inset 14, so the base goes at
                // (14,7). Index 5 gives lane 1, so (w-8,14). Index 8 starts the next round with
                // inset 20.
                int ordinal = index - 4, lane = ordinal % 4, inset = 14 + ordinal / 4 * 6;
                cellX = lane == 2 ? width - inset - 1 : lane == 1 ? width - 8 : lane == 0 ? inset : 7;
                cellY = lane == 2 ? height - 8 : lane == 1 ? inset : lane == 3 ? height - inset - 1 : 7;
            }
            AddEntity(player.Id, Catalog.Id(player.Faction, EntityRole.Headquarters), cellX * Rules.Scale + 128, cellY * Rules.Scale + 128);
            // Places the production building 4 cells toward the horizontal middle of the map.
            int productionX = cellX < width / 2 ? cellX + 4 : cellX - 4;
            AddEntity(player.Id, Catalog.Id(player.Faction, EntityRole.Production), productionX * Rules.Scale + 128, cellY * Rules.Scale + 128);
            // Lines up four workers on cells cellX-1 to cellX+2, three rows toward the vertical
            // middle.
            for (int i = 0; i < 4; i++) AddEntity(player.Id, Catalog.Id(player.Faction, EntityRole.Worker), (cellX - 1 + i) * Rules.Scale + 128, (cellY + (cellY < height / 2 ? 3 : -3)) * Rules.Scale + 128);
            // Custom maps place their own resources through the constructor's resource loop.
            if (activeSetupMap != null) return;
            // Places three definition-100 patches six rows toward the middle. Each amount is 4000
            // plus a random value from 0 to 1999, so every procedural base uses three NextRandom
            // calls.
            for (int i = 0; i < 3; i++) AddEntity(-1, 100, (cellX - 1 + i) * Rules.Scale + 128, (cellY + (cellY < height / 2 ? 6 : -6)) * Rules.Scale + 128).Hp = 4000 + (int)(NextRandom() % 2000);
            // The definition-101 patch keeps the Hp given by its definition.
            AddEntity(-1, 101, (cellX + 3) * Rules.Scale + 128, (cellY + (cellY < height / 2 ? 6 : -6)) * Rules.Scale + 128);
        }

        private void SpawnStartingResources(int index)
        {
            // Uses the same corner numbering as SpawnBase, but with rows 13 and h-14, where a
            // base's own resources would lie six rows in from 7.
            int cellX = index == 0 || index == 3 ? 7 : State.Map.Width - 8, cellY = index == 0 || index == 2 ? 13 : State.Map.Height - 14;
            for (int dx = -1; dx <= 1; dx++) AddEntity(-1, 100, (cellX + dx) * Rules.Scale + 128, cellY * Rules.Scale + 128).Hp = 4500;
            AddEntity(-1, 101, (cellX + 3) * Rules.Scale + 128, cellY * Rules.Scale + 128);
        }

        /// <summary>
        /// Assigns Ids from NextEntityId, which only ever increases, so Ids are never reused. The
        /// goal is set to the spawn point so the new entity does not drift. Every addition marks
        /// navigation dirty, whether or not the entity has a footprint. Throws at the entity limit.
        /// </summary>
        public EntityState AddEntity(int owner, int definitionId, int x, int y)
        {
            if (State.Entities.Count >= Rules.MaximumEntities) throw new InvalidOperationException("Entity limit reached.");
            EntityDefinition definition = Catalog.Get(definitionId);
            EntityState entity = new EntityState { Id = State.NextEntityId++, Owner = owner, DefinitionId = definitionId, X = x, Y = y, GoalX = x, GoalY = y, Hp = definition.Hp, Shield = definition.Shield };
            State.Entities.Add(entity);
            lookup.Add(entity.Id, entity);
            IndexCombat(entity);
            navigationDirty = true;
            return entity;
        }

        public EntityState Find(int id)
        {
            // TryGetValue leaves the out value null when the key is missing, so unknown and
            // removed Ids give null.
            lookup.TryGetValue(id, out EntityState entity);
            return entity;
        }
        /// <summary>
        /// Does a linear search over the players and returns null for an unknown Id.
        /// </summary>
        public PlayerState Player(int id) => State.Players.Find(player => player.Id == id);
        /// <summary>
        /// A player always sees its own entities. Any other entity is visible when that player's
        /// bit is set in Visible at the entity's cell.
        /// </summary>
        public bool IsVisible(int playerId, EntityState entity) => entity.Owner == playerId || (State.Map.Visible[State.Map.Index(entity.X / Rules.Scale, entity.Y / Rules.Scale)] & (1 << playerId)) != 0;
        /// <summary>
        /// Counts live non-building units. With includeQueued it also adds the queue length of
        /// every live owned entity. For example, 10 units plus a building with 3 queued gives 13.
        /// </summary>
        public int Population(int playerId, bool includeQueued = false)
        {
            int count = 0;
            foreach (EntityState entity in State.Entities) if (entity.Owner == playerId && entity.Hp > 0) { if (!Catalog.Get(entity.DefinitionId).IsBuilding) count++; if (includeQueued) count += entity.ProductionQueue.Count; }
            return count;
        }

        /// <summary>
        /// Rebuilds from the terrain mask and then stamps each live building or resource footprint
        /// around its centre cell. Footprint 3 covers offsets -1 to 1; footprint 2 covers -1 to 0.
        /// Cells outside the map are skipped.
        /// </summary>
        private void RefreshNavigation()
        {
            if (!navigationDirty) return;
            Array.Copy(State.Map.Impassable, blocked, blocked.Length);
            Array.Clear(resourceCells, 0, resourceCells.Length);
            foreach (EntityState structure in State.Entities)
            {
                EntityDefinition definition = Catalog.Get(structure.DefinitionId);
                if (!definition.IsBuilding && definition.Role != EntityRole.Resource) continue;
                if (structure.Hp <= 0) continue;
                int centerX = structure.X / Rules.Scale, centerY = structure.Y / Rules.Scale, start = -(definition.Footprint / 2);
                for (int dy = start; dy < start + definition.Footprint; dy++)
                    for (int dx = start; dx < start + definition.Footprint; dx++)
                        if (State.Map.Contains(centerX + dx, centerY + dy)) { int index = State.Map.Index(centerX + dx, centerY + dy); blocked[index] = true; if (definition.Role == EntityRole.Resource) resourceCells[index] = true; }
            }
            navigationDirty = false;
        }

        public bool CanBuild(int playerId, int definitionId, int cellX, int cellY)
            => CheckBuildPlacement(playerId, definitionId, cellX, cellY).Allowed;

        public BuildPlacement CheckBuildPlacement(int playerId, int definitionId, int cellX, int cellY)
        {
            RefreshNavigation();
            // The definition must exist, must be a building, and must belong to the player's
            // faction. A missing player gives InvalidDefinition.
            if (!Catalog.TryGet(definitionId, out EntityDefinition definition) || !definition.IsBuilding || Player(playerId) == null || definition.Faction != Player(playerId).Faction) return new BuildPlacement(BuildBlock.InvalidDefinition, cellX, cellY);
            // requiredHeight starts at -1, meaning none yet. The first accepted cell's elevation
            // becomes the requirement, so the whole footprint must lie on one level.
            int start = -(definition.Footprint / 2), requiredHeight = -1;
            for (int dy = start; dy < start + definition.Footprint; dy++) for (int dx = start; dx < start + definition.Footprint; dx++)
            {
                // Cells are checked row by row, and the first failing cell is returned with its
                // own coordinates. For footprint 2 at (10,10), the order is (9,9), (10,9), (9,10),
                // (10,10), and (9,9) sets the height.
                int x = cellX + dx, y = cellY + dy; BuildPlacement cell = CheckBuildCell(playerId, x, y, requiredHeight); if (!cell.Allowed) return cell;
                if (requiredHeight < 0) requiredHeight = State.Map.Elevation[State.Map.Index(x, y)];
            }
            return new BuildPlacement(BuildBlock.None, cellX, cellY);
        }

        /// <summary>
        /// Checks a cell in a fixed order and reports the first reason it cannot be built on:
        /// outside the map, unseen by the player, blocked, wrong height, or occupied by an entity
        /// centre. A height below zero skips the height test.
        /// </summary>
        public BuildPlacement CheckBuildCell(int playerId, int x, int y, int height = -1)
        {
            RefreshNavigation();
            MapState map = State.Map;
            if (!map.Contains(x, y)) return new BuildPlacement(BuildBlock.OutsideMap, x, y);
            int index = map.Index(x, y);
            if ((map.Visible[index] & (1 << playerId)) == 0) return new BuildPlacement(BuildBlock.Unseen, x, y);
            if (blocked[index])
            {
                // For blocked cells, terrain-impassable cells are classified first as water, lava,
                // a blocking prop, or otherwise plain terrain.
                if (map.Impassable[index])
                {
                    int terrain = map.Terrain[index];
                    if (terrain == (int)TerrainKind.Water) return new BuildPlacement(BuildBlock.Water, x, y);
                    if (terrain == (int)TerrainKind.Lava) return new BuildPlacement(BuildBlock.Lava, x, y);
                    foreach (MapProp prop in map.Props) if (prop.Blocking && MapTypes.Covers(prop, x, y)) return new BuildPlacement(BuildBlock.Prop, x, y);
                    return new BuildPlacement(BuildBlock.Terrain, x, y);
                }
                // A cell blocked but passable by terrain must be covered by a footprint, so this
                // finds the live building or resource that covers it.
                foreach (EntityState entity in State.Entities)
                {
                    EntityDefinition definition = Catalog.Get(entity.DefinitionId);
                    int start = -definition.Footprint / 2, entityX = entity.X / Rules.Scale, entityY = entity.Y / Rules.Scale;
                    if (entity.Hp <= 0 || (!definition.IsBuilding && definition.Role != EntityRole.Resource) || x < entityX + start || x >= entityX + start + definition.Footprint || y < entityY + start || y >= entityY + start + definition.Footprint) continue;
                    return new BuildPlacement(definition.Role == EntityRole.Resource ? BuildBlock.Resource : BuildBlock.Building, x, y);
                }
                return new BuildPlacement(BuildBlock.Terrain, x, y);
            }
            if (height >= 0 && height != map.Elevation[index]) return new BuildPlacement(BuildBlock.Height, x, y);
            // Any live entity centred in the cell blocks it, whatever its owner. Footprints of
            // buildings and resources were already caught by the blocked test.
            foreach (EntityState entity in State.Entities) if (entity.Hp > 0 && entity.X / Rules.Scale == x && entity.Y / Rules.Scale == y) return new BuildPlacement(BuildBlock.Unit, x, y);
            return new BuildPlacement(BuildBlock.None, x, y);
        }

        /// <summary>
        /// Returns true only when the command changed state, and every true result is recorded as
        /// an action. Null commands, finished games, unknown or defeated issuers and invalid fields
        /// return false without side effects. Surrender is handled before the entity list is read.
        /// </summary>
        public bool Apply(GameCommand command)
        {
            if (command == null) return false;
            if (State.Finished) return false;
            PlayerState issuer = Player(command.PlayerId);
            if (issuer == null || issuer.Defeated) return false;
            if (command.Kind == CommandKind.Surrender) { issuer.Defeated = true; RecordAction(issuer); CheckVictory(); return true; }

            // A command with more than 256 Ids is rejected whole, not truncated.
            if (command.EntityIds == null || command.EntityIds.Length > 256) return false;
            // Canonical order makes replays independent of list instances and lets bounded batches expand deterministically.
            SortedSet<int> requestedIds = new SortedSet<int>(command.EntityIds);
            List<EntityState> owned = new List<EntityState>();
            foreach (int id in requestedIds)
            {
                EntityState entity = Find(id);
                // Ids that do not exist, are dead or belong to others are dropped silently.
                // Entities still under construction are only accepted for Rally.
                if (entity == null || entity.Hp <= 0 || entity.Owner != issuer.Id) continue;
                if (entity.ConstructionTicks != 0 && command.Kind != CommandKind.Rally) continue;
                owned.Add(entity);
            }

            if (owned.Count == 0) return false;
            if (command.Kind == CommandKind.Rally)
            {
                // Rally points are in world units and must lie inside the map.
                if (command.X < 0 || command.Y < 0 || command.X >= State.Map.Width * Rules.Scale || command.Y >= State.Map.Height * Rules.Scale) return false;
                bool changed = false;
                foreach (EntityState entity in owned)
                {
                    EntityRole role = Catalog.Get(entity.DefinitionId).Role;
                    // Only headquarters and production buildings take rally points. Other selected
                    // entities are skipped.
                    if (role != EntityRole.Headquarters && role != EntityRole.Production) continue;
                    EntityState rallyTarget = Find(command.TargetId);
                    // The rally keeps a target only when it is a live resource the issuer can see.
                    // Otherwise it becomes a plain position with target 0.
                    int rallyTargetId = rallyTarget != null && rallyTarget.Hp > 0 && Catalog.Get(rallyTarget.DefinitionId).Role == EntityRole.Resource && IsVisible(issuer.Id, rallyTarget) ? rallyTarget.Id : 0;
                    entity.RallyOrders ??= new List<QueuedOrder>();
                    // An appended rally adds a waypoint after the existing point, up to 32 extra
                    // waypoints per building. A non-appended rally replaces the point and clears
                    // the waypoints.
                    if (command.Append && entity.HasRally)
                    {
                        if (entity.RallyOrders.Count >= 32) continue;
                        entity.RallyOrders.Add(new QueuedOrder { Kind = rallyTargetId == 0 ? OrderKind.Move : OrderKind.Gather, X = command.X, Y = command.Y, TargetId = rallyTargetId });
                    }
                    else
                    {
                        entity.HasRally = true; entity.RallyX = command.X; entity.RallyY = command.Y; entity.RallyTargetId = rallyTargetId; entity.RallyOrders.Clear();
                    }
                    changed = true;
                }
                if (changed) RecordAction(issuer);
                return changed;
            }

            // DefinitionId carries the queue index to cancel. Only the first building, in Id
            // order, whose queue has that index is refunded in full, so a command cancels at most
            // one item.
            if (command.Kind == CommandKind.CancelProduction)
            {
                foreach (EntityState building in owned)
                {
                    if (building.ProductionQueue.Count == 0) continue;
                    int index = command.DefinitionId;
                    if (index >= 0 && index < building.ProductionQueue.Count)
                    {
                        EntityDefinition unit = Catalog.Get(building.ProductionQueue[index]);
                        issuer.Resources += unit.Cost; issuer.Spent -= unit.Cost; issuer.Gas += unit.GasCost; issuer.GasSpent -= unit.GasCost;
                        building.ProductionQueue.RemoveAt(index);
                        // Removing the head restarts the timer for the new head. Removing a later
                        // item leaves the current countdown alone.
                        if (index == 0) building.ProductionTicks = building.ProductionQueue.Count > 0 ? Catalog.Get(building.ProductionQueue[0]).TrainTicks : 0;
                        RecordAction(issuer); return true;
                    }
                }
                return false;
            }

            if ((command.Kind == CommandKind.Move || command.Kind == CommandKind.AttackMove || command.Kind == CommandKind.Build) && (command.X < 0 || command.Y < 0 || command.X >= State.Map.Width * Rules.Scale || command.Y >= State.Map.Height * Rules.Scale)) return false;
            // Queues at most one unit per command, at the first building in Id order that can
            // produce it. That building must have fewer than 5 queued, the issuer must afford the
            // resource and gas costs, and population including queued units must be below the
            // limit.
            if (command.Kind == CommandKind.Train)
            {
                if (!Catalog.TryGet(command.DefinitionId, out EntityDefinition unit) || unit.IsBuilding || unit.Role == EntityRole.Resource) return false;
                foreach (EntityState building in owned)
                {
                    if (!Catalog.CanProduce(Catalog.Get(building.DefinitionId), unit) || building.ProductionQueue.Count >= 5 || issuer.Resources < unit.Cost || issuer.Gas < unit.GasCost || Population(issuer.Id, true) >= Rules.PopulationLimit) continue;
                    issuer.Resources -= unit.Cost; issuer.Spent += unit.Cost; issuer.Gas -= unit.GasCost; issuer.GasSpent += unit.GasCost;
                    building.ProductionQueue.Add(unit.Id);
                    // The timer is set only when the queue was empty. Otherwise Produce sets it
                    // when the current head leaves the queue.
                    if (building.ProductionQueue.Count == 1) building.ProductionTicks = unit.TrainTicks;
                    RecordAction(issuer); return true;
                }
                return false;
            }

            // Needs an affordable building of the issuer's faction, a valid placement, and at
            // least one selected worker within 2048 world units of the target point. The squared
            // distance is compared against 2048 squared.
            if (command.Kind == CommandKind.Build)
            {
                if (!Catalog.TryGet(command.DefinitionId, out EntityDefinition structure) || !structure.IsBuilding || structure.Faction != issuer.Faction || issuer.Resources < structure.Cost || State.Entities.Count >= Rules.MaximumEntities) return false;
                int cellX = command.X / Rules.Scale, cellY = command.Y / Rules.Scale;
                if (command.X < 0 || command.Y < 0 || !CanBuild(issuer.Id, structure.Id, cellX, cellY)) return false;
                bool anyWorker = false;
                foreach (EntityState entity in owned)
                    if (Catalog.Get(entity.DefinitionId).Role == EntityRole.Worker && Rules.DistanceSquared(entity.X, entity.Y, command.X, command.Y) <= 2048L * 2048) { anyWorker = true; break; }
                if (!anyWorker) return false;
                issuer.Resources -= structure.Cost; issuer.Spent += structure.Cost; issuer.BuildingsCreated++;
                // The building is centred on the target cell and starts with ConstructionTicks
                // equal to its TrainTicks. Step counts this down, and the building does nothing
                // else until it reaches zero.
                AddEntity(issuer.Id, structure.Id, cellX * Rules.Scale + 128, cellY * Rules.Scale + 128).ConstructionTicks = structure.TrainTicks;
                RecordAction(issuer); return true;
            }

            if (command.Kind != CommandKind.Stop && command.Kind != CommandKind.Move && command.Kind != CommandKind.AttackMove && command.Kind != CommandKind.Attack && command.Kind != CommandKind.Gather && command.Kind != CommandKind.ReturnCargo) return false;
            EntityState target = Find(command.TargetId);
            // A ReturnCargo target is optional. When given, it must be the issuer's own live,
            // finished headquarters.
            if (command.Kind == CommandKind.ReturnCargo && command.TargetId != 0 && (target == null || target.Owner != issuer.Id || target.Hp <= 0 || target.ConstructionTicks != 0 || Catalog.Get(target.DefinitionId).Role != EntityRole.Headquarters)) return false;
            if (command.Kind == CommandKind.Attack && (target == null || target.Owner < 0 || target.Owner == issuer.Id || target.Hp <= 0 || !IsVisible(issuer.Id, target))) return false;
            if (command.Kind == CommandKind.Gather && (target == null || Catalog.Get(target.DefinitionId).Role != EntityRole.Resource || target.Hp <= 0 || !IsVisible(issuer.Id, target))) return false;

            // Units are laid out in a grid with isqrt(n) columns. For 9 units there are 3 columns:
            // slot 0 is offset (-160,-160) and slot 4 lands on the clicked point. owned.Count
            // includes entities that are skipped below, but those do not take a slot.
            int slot = 0, columns = Math.Max(1, Rules.IntegerSqrt(owned.Count));
            foreach (EntityState entity in owned)
            {
                EntityDefinition definition = Catalog.Get(entity.DefinitionId);
                // Buildings never take unit orders. Gather is only for workers. ReturnCargo needs
                // a worker with cargo, unless it is appended behind an ongoing gather.
                if (definition.IsBuilding || (command.Kind == CommandKind.Gather && definition.Role != EntityRole.Worker) || (command.Kind == CommandKind.ReturnCargo && (definition.Role != EntityRole.Worker || entity.Cargo <= 0 && !(command.Append && entity.Order == OrderKind.Gather)))) continue;
                if (command.Kind == CommandKind.Stop)
                {
                    // Stop clears the queue, path, targets and blocked and yield counters, leaving
                    // the unit idle on the spot.
                    entity.Order = OrderKind.Idle; entity.CombatChasing = false; entity.Orders.Clear(); entity.Path.Clear(); entity.TargetId = 0; entity.ReturnTargetId = 0;
                    entity.YieldTicks = entity.MoveBlockedTicks = entity.WorkTicks = 0;
                    // Stop still counts toward slot, so a stop on its own is accepted and
                    // recorded as an action.
                    slot++; continue;
                }

                OrderKind kind = command.Kind == CommandKind.Move ? OrderKind.Move : command.Kind == CommandKind.AttackMove ? OrderKind.AttackMove : command.Kind == CommandKind.Attack ? OrderKind.Attack : command.Kind == CommandKind.ReturnCargo ? OrderKind.ReturnCargo : OrderKind.Gather;
                int targetId = target != null && (kind == OrderKind.Attack || kind == OrderKind.Gather || kind == OrderKind.ReturnCargo) ? target.Id : 0;
                // Targeted orders aim at the target's current position, not at the command point.
                int x = targetId != 0 ? target.X : command.X, y = targetId != 0 ? target.Y : command.Y;
                if (kind == OrderKind.Move || kind == OrderKind.AttackMove)
                {
                    // Only Move and AttackMove get formation offsets of 160 world units per column
                    // and row. For example, with 5 units there are 2 columns, so slot 4 is offset
                    // (-80, 240).
                    x += slot % columns * 160 - (columns - 1) * 80;
                    y += slot / columns * 160 - (owned.Count / columns - 1) * 80;
                }
                QueuedOrder order = new QueuedOrder { Kind = kind, X = Rules.Clamp(x, 16, State.Map.Width * Rules.Scale - 16), Y = Rules.Clamp(y, 16, State.Map.Height * Rules.Scale - 16), TargetId = targetId };
                // Appending only queues when the unit is busy. An idle unit starts the order at
                // once. A full queue of 32 skips the unit without taking a slot.
                if (command.Append && entity.Order != OrderKind.Idle)
                {
                    if (entity.Orders.Count >= 32) continue;
                    entity.Orders.Add(order);
                }
                else { entity.Orders.Clear(); StartOrder(entity, order); }
                slot++;
            }
            // If every selected entity was skipped, the command is rejected and not counted.
            if (slot == 0) return false;
            RecordAction(issuer);
            return true;
        }

        /// <summary>
        /// ActionTicks keeps every accepted command's tick. Apm's last-minute rate and Hash both
        /// read it.
        /// </summary>
        private void RecordAction(PlayerState player)
        {
            player.Actions++;
            player.ActionTicks.Add(State.Tick);
        }

        /// <summary>
        /// Resets order state and applies the order. ReturnCargo only needs the order kind and an
        /// optional headquarters. Gather may be redirected to a free patch or turned into a cargo
        /// return. Move and AttackMove also record their snapped goal as the formation centre.
        /// </summary>
        private void StartOrder(EntityState entity, QueuedOrder order)
        {
            if (order.Kind == OrderKind.ReturnCargo)
            {
                // An untargeted return stores -1 rather than 0, so Gather's continueQueue test
                // still sees an explicit return and moves on to the next queued order after the
                // drop-off.
                entity.Order = OrderKind.ReturnCargo; entity.ReturnTargetId = order.TargetId == 0 ? -1 : order.TargetId;
                entity.CombatChasing = false; entity.WorkTicks = entity.MoveBlockedTicks = entity.YieldTicks = 0;
                entity.Path.Clear(); entity.PathIndex = 0; return;
            }
            entity.ReturnTargetId = 0;
            entity.Order = order.Kind; entity.TargetId = order.TargetId; entity.CombatChasing = false; entity.WorkTicks = 0;
            entity.MoveBlockedTicks = entity.YieldTicks = 0;
            if (order.Kind == OrderKind.Gather)
            {
                entity.HarvestX = order.X;
                entity.HarvestY = order.Y;
                // Records the resource kind so later searches in FindHarvestPatch only consider
                // the same kind.
                if (Find(order.TargetId) is EntityState selected) entity.HarvestKind = Catalog.Get(selected.DefinitionId).ResourceKind;
                // If other workers of the same owner already hold this patch, the worker switches
                // to the nearest free patch within the balance radius, if one has a reachable
                // side.
                if (Find(order.TargetId) is EntityState source && HarvestReservations(entity, source) > 0)
                {
                    EntityState free = FindHarvestPatch(entity, source.X, source.Y, Rules.ResourceBalanceRadius, true);
                    if (free != null)
                    {
                        entity.TargetId = free.Id; entity.HarvestX = free.X; entity.HarvestY = free.Y;
                        SetDestination(entity, free.X, free.Y);
                        // A loaded worker first delivers its cargo. The new patch stays in
                        // TargetId and the Harvest fields for the later return.
                        if (entity.Cargo > 0) { entity.Order = OrderKind.ReturnCargo; entity.Path.Clear(); }
                        return;
                    }
                }
                if (entity.Cargo > 0) { entity.Order = OrderKind.ReturnCargo; entity.Path.Clear(); return; }
            }
            SetDestination(entity, order.X, order.Y);
            if (order.Kind != OrderKind.Move && order.Kind != OrderKind.AttackMove) return;
            // AttackGoal keeps the snapped order goal. Fight uses it to resume an attack-move
            // after a chase, and the formation routines use it as the centre for slots.
            entity.AttackGoalX = entity.GoalX;
            entity.AttackGoalY = entity.GoalY;
        }

        private void AdvanceOrder(EntityState entity)
        {
            // Only pulls from the queue when the current order has ended, so it is safe to call
            // every tick.
            if (entity.Order != OrderKind.Idle || entity.Orders.Count == 0) return;
            QueuedOrder order = entity.Orders[0];
            entity.Orders.RemoveAt(0);
            StartOrder(entity, order);
        }
        /// <summary>APM from accepted player commands.</summary>
        public int Apm(int playerId, bool lastMinute = false)
        {
            PlayerState player = Player(playerId);
            if (player == null || State.Tick == 0) return 0;
            int actions = player.Actions;
            int ticks = State.Tick;
            if (lastMinute)
            {
                actions = 0;
                int minimumTick = State.Tick - 3600;
                foreach (int tick in player.ActionTicks) if (tick >= minimumTick) actions++;
                ticks = Math.Min(ticks, 3600);
            }
            return (int)(actions * 60L * 60L / ticks);
        }

        /// <summary>
        /// Sets GoalX/GoalY and a fresh path. A gather order aimed exactly at a live resource is
        /// routed to the best reachable side of that patch. Any other point is snapped to the
        /// nearest unblocked cell within 5 rings, and the path is found to that cell.
        /// </summary>
        private void SetDestination(EntityState entity, int x, int y)
        {
            RefreshNavigation();
            if (entity.Order == OrderKind.Gather && Find(entity.TargetId) is EntityState resource && resource.Hp > 0 && Catalog.Get(resource.DefinitionId).Role == EntityRole.Resource && resource.X == x && resource.Y == y)
            {
                if (TryHarvestApproach(entity, resource, out int harvestCell, out List<int> harvestRoute))
                {
                    entity.GoalX = harvestCell % State.Map.Width * Rules.Scale + 128;
                    entity.GoalY = harvestCell / State.Map.Width * Rules.Scale + 128;
                    entity.Path = harvestRoute; entity.PathIndex = 0;
                }
                else { entity.Path.Clear(); entity.PathIndex = 0; }
                return;
            }
            int cellX = Rules.Clamp(x / Rules.Scale, 0, State.Map.Width - 1), cellY = Rules.Clamp(y / Rules.Scale, 0, State.Map.Height - 1);
            int best = -1;
            // Each ring scans its whole square, rows first, so the first hit is the top-left-most
            // free cell of the smallest ring that has one. The break only leaves the dx loop; the
            // best < 0 test in the outer loops stops the rest.
            for (int ring = 0; ring <= 5 && best < 0; ring++)
                for (int dy = -ring; dy <= ring && best < 0; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        int candidateX = cellX + dx, candidateY = cellY + dy;
                        if (State.Map.Contains(candidateX, candidateY) && !blocked[State.Map.Index(candidateX, candidateY)]) { best = State.Map.Index(candidateX, candidateY); break; }
                    }
            // If no free cell lies within 5 rings, the path is cleared and the old goal is kept.
            if (best < 0) { entity.Path.Clear(); return; }
            cellX = best % State.Map.Width; cellY = best / State.Map.Width;
            entity.GoalX = cellX * Rules.Scale + 128; entity.GoalY = cellY * Rules.Scale + 128;
            // When the requested point's own cell is free, the exact point is used, clamped 16
            // units inside the map, instead of the cell centre.
            if (best == State.Map.Index(Rules.Clamp(x / Rules.Scale, 0, State.Map.Width - 1), Rules.Clamp(y / Rules.Scale, 0, State.Map.Height - 1))) { entity.GoalX = Rules.Clamp(x, 16, State.Map.Width * Rules.Scale - 16); entity.GoalY = Rules.Clamp(y, 16, State.Map.Height * Rules.Scale - 16); }
            entity.Path = pathfinder.Find(entity.X / Rules.Scale, entity.Y / Rules.Scale, cellX, cellY, blocked); entity.PathIndex = 0;
        }

        /// <summary>
        /// Advances the match by one tick. It does nothing once Finished is set.
        /// </summary>
        public void Step()
        {
            if (State.Finished) return;
            // The buckets are rebuilt every tick because entities added, killed or moved in the
            // last tick would otherwise be in the wrong bucket.
            foreach (List<EntityState> cell in combatCells) cell.Clear();
            foreach (EntityState entity in State.Entities) IndexCombat(entity);
            // Fixes the loop count at the start, so units produced during this tick are first
            // processed on the next one.
            int count = State.Entities.Count;
            for (int i = 0; i < count; i++)
            {
                EntityState entity = State.Entities[i];
                // Skips dead entities, neutral entities and entities of defeated players. Defeated
                // players' entities stay on the map, frozen.
                if (entity.Hp <= 0 || entity.Owner < 0 || Player(entity.Owner).Defeated) continue;
                entity.CombatTargetId = 0;
                EntityDefinition definition = Catalog.Get(entity.DefinitionId);
                // While under construction, an entity only counts down. It does not produce,
                // fight, regenerate or take orders.
                if (entity.ConstructionTicks > 0) { entity.ConstructionTicks--; continue; }
                // A dead or removed attack target ends the order, so AdvanceOrder can start the
                // next queued order this same tick.
                if (entity.Order == OrderKind.Attack && (Find(entity.TargetId) == null || Find(entity.TargetId).Hp <= 0)) { entity.Order = OrderKind.Idle; entity.CombatChasing = false; entity.Path.Clear(); }
                AdvanceOrder(entity);
                if (entity.Cooldown > 0) entity.Cooldown--;
                // Shields regain 1 point on every 30th tick, once 180 ticks have passed since the
                // last damage.
                if (State.Tick - entity.LastDamageTick > 180 && State.Tick % 30 == 0 && entity.Shield < definition.Shield) entity.Shield++;
                // Mire entities regain 1 Hp every 120 ticks, up to their definition's Hp.
                if (definition.Faction == Faction.Mire && State.Tick % 120 == 0 && entity.Hp < definition.Hp) entity.Hp++;
                // Buildings never move. Armed buildings fight after producing.
                if (definition.IsBuilding) { Produce(entity); if (definition.Damage > 0) Fight(entity, definition); continue; }
                // Workers that are gathering or returning cargo do not fight back.
                if (entity.Order == OrderKind.Gather || entity.Order == OrderKind.ReturnCargo) { Gather(entity, definition); continue; }
                // Fight returns true when it used the tick, either by attacking or by chasing, so
                // the normal move is skipped.
                if ((entity.Order == OrderKind.Idle || entity.Order == OrderKind.AttackMove || entity.Order == OrderKind.Attack) && Fight(entity, definition)) continue;
                // A chase that ended this tick sends an attack-move back to its stored goal. An
                // idle unit drops the chase path. An Attack order keeps its path.
                if (entity.CombatChasing)
                {
                    entity.CombatChasing = false;
                    if (entity.Order == OrderKind.AttackMove) SetDestination(entity, entity.AttackGoalX, entity.AttackGoalY); else if (entity.Order == OrderKind.Idle) entity.Path.Clear();
                }
                Move(entity, definition.Speed);
                int arrival = definition.CollisionRadius + 96;
                // A move ends once the path is consumed and the unit is within its collision
                // radius plus 96 of the goal. The next queued order starts in the same tick.
                if ((entity.Order == OrderKind.Move || entity.Order == OrderKind.AttackMove) && entity.PathIndex >= entity.Path.Count && Rules.DistanceSquared(entity.X, entity.Y, entity.GoalX, entity.GoalY) <= (long)arrival * arrival) { entity.Order = OrderKind.Idle; AdvanceOrder(entity); }
            }

            bool removed = false;
            // Removes entities backwards so RemoveAt does not shift the indexes still to visit,
            // and keeps lookup in sync. Dead entities can stay in the buckets until the next
            // rebuild; every bucket reader skips Hp <= 0.
            for (int i = State.Entities.Count - 1; i >= 0; i--)
                if (State.Entities[i].Hp <= 0) { lookup.Remove(State.Entities[i].Id); State.Entities.RemoveAt(i); removed = true; }
            if (removed) navigationDirty = true;
            State.Tick++;
            // Visibility is refreshed every sixth tick, and at once when something died, so dead
            // sight sources stop revealing cells.
            if (State.Tick % 6 == 0 || removed) UpdateVisibility();
            CheckVictory();
        }

        /// <summary>
        /// Counts down the head of the queue. At zero it waits, trying again each tick, until the
        /// entity limit and population allow a spawn and a free cell exists. The cost was already
        /// paid in Apply.
        /// </summary>
        private void Produce(EntityState building)
        {
            if (building.ProductionQueue.Count == 0) return;
            if (building.ProductionTicks > 0) { building.ProductionTicks--; return; }
            if (State.Entities.Count >= Rules.MaximumEntities || Population(building.Owner, false) >= Rules.PopulationLimit) return;
            RefreshNavigation();
            int centerX = building.X / Rules.Scale, centerY = building.Y / Rules.Scale;
            // Only the border cells of rings 2 to 5 around the building are tried, in row order.
            // The building's own footprint area is not scanned.
            for (int ring = 2; ring <= 5; ring++)
                for (int dy = -ring; dy <= ring; dy++) for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Abs(dx) != ring && Math.Abs(dy) != ring) continue;
                    int x = centerX + dx, y = centerY + dy;
                    if (!State.Map.Contains(x, y) || blocked[State.Map.Index(x, y)]) continue;
                    bool occupied = false;
                    foreach (EntityState entity in State.Entities)
                        if (entity.Hp > 0 && Rules.DistanceSquared(entity.X, entity.Y, x * Rules.Scale + 128, y * Rules.Scale + 128) < (long)(Catalog.Get(building.ProductionQueue[0]).CollisionRadius + Catalog.Get(entity.DefinitionId).CollisionRadius) * (Catalog.Get(building.ProductionQueue[0]).CollisionRadius + Catalog.Get(entity.DefinitionId).CollisionRadius)) { occupied = true; break; }
                    if (occupied) continue;
                    EntityState unit = AddEntity(building.Owner, building.ProductionQueue[0], x * Rules.Scale + 128, y * Rules.Scale + 128);
                    // The rally point itself becomes the first order, and each rally waypoint is
                    // queued after it. Only the last leg may become a gather order.
                    if (building.HasRally) {
                        int extraOrders = building.RallyOrders == null ? 0 : building.RallyOrders.Count;
                        StartOrder(unit, RallyOrder(unit, building.RallyX, building.RallyY, building.RallyTargetId, extraOrders == 0));
                        for (int i = 0; i < extraOrders; i++) { QueuedOrder rally = building.RallyOrders[i]; unit.Orders.Add(RallyOrder(unit, rally.X, rally.Y, rally.TargetId, i == extraOrders - 1)); }
                    }
                    Player(building.Owner).UnitsCreated++;
                    building.ProductionQueue.RemoveAt(0); building.ProductionTicks = building.ProductionQueue.Count > 0 ? Catalog.Get(building.ProductionQueue[0]).TrainTicks : 0;
                    return;
                }
        }

        /// <summary>
        /// Builds one leg of a rally route. It gathers only when the leg is final, the unit is a
        /// worker and the target is a live resource. Otherwise it is a plain move. Any found target
        /// supplies the position, even when that leg does not gather.
        /// </summary>
        private QueuedOrder RallyOrder(EntityState unit, int x, int y, int targetId, bool final)
        {
            EntityState selected = Find(targetId);
            bool harvest = final && Catalog.Get(unit.DefinitionId).Role == EntityRole.Worker && selected != null && selected.Hp > 0 && Catalog.Get(selected.DefinitionId).Role == EntityRole.Resource;
            return new QueuedOrder { Kind = harvest ? OrderKind.Gather : OrderKind.Move, X = selected != null ? selected.X : x, Y = selected != null ? selected.Y : y, TargetId = harvest ? targetId : 0 };
        }

        /// <summary>
        /// Returns true when the entity attacked or moved toward a target this tick, and false when
        /// it has no weapon, attacks are disabled, or nothing is in reach. An explicit Attack
        /// target is kept until it dies or is no longer visible. Otherwise the nearest visible
        /// enemy is acquired.
        /// </summary>
        private bool Fight(EntityState entity, EntityDefinition definition)
        {
            if (definition.Damage == 0 || Player(entity.Owner).AttacksDisabled) return false;
            EntityState target = entity.Order == OrderKind.Attack ? Find(entity.TargetId) : null;
            if (target != null && (target.Hp <= 0 || !IsVisible(entity.Owner, target))) { entity.TargetId = 0; entity.Order = OrderKind.Idle; target = null; }
            long best = long.MaxValue;
            // The search range is the weapon range, but at least 6 cells, converted to world
            // units.
            int range = Math.Max(definition.Range, 6) * Rules.Scale;
            if (target == null)
            {
                int reach = 1, sizeX, sizeY, centerX, centerY, startX, endX;
                // Widens the bucket window by the largest per-tick movement of any definition, in
                // cells rounded up and at least 1.
                foreach (EntityDefinition candidate in Catalog.All) reach = Math.Max(reach, (candidate.Speed + Rules.Scale - 1) / Rules.Scale);
                sizeX = range / Rules.Scale + reach;
                sizeY = range / Rules.Scale + reach;
                centerX = entity.X / Rules.Scale;
                centerY = entity.Y / Rules.Scale;
                startX = Math.Max(0, centerX - sizeX) / CombatCellSize;
                endX = Math.Min(State.Map.Width - 1, centerX + sizeX) / CombatCellSize;
                int startCellY = Math.Max(0, centerY - sizeY) / CombatCellSize, endCellY = Math.Min(State.Map.Height - 1, centerY + sizeY) / CombatCellSize;
                for (int cellY = startCellY; cellY <= endCellY; cellY++)
                    for (int cellX = startX; cellX <= endX; cellX++) foreach (EntityState candidate in combatCells[cellY * combatWidth + cellX])
                    {
                        // Buckets only hold owned entities, so Player(candidate.Owner) is always a
                        // real player here.
                        if (candidate.Hp <= 0 || candidate.Owner == entity.Owner || Player(candidate.Owner).Defeated || !IsVisible(entity.Owner, candidate)) continue;
                        long distance = Rules.DistanceSquared(entity.X, entity.Y, candidate.X, candidate.Y);
                        // Keeps the nearest candidate within range. On equal distance the lower Id
                        // wins, so the choice does not depend on bucket order.
                        if (distance > (long)range * range || distance > best || distance == best && target != null && candidate.Id >= target.Id) continue;
                        best = distance; target = candidate;
                    }
            }
            if (target == null) return false;
            entity.CombatTargetId = target.Id;
            best = Rules.DistanceSquared(entity.X, entity.Y, target.X, target.Y);
            // Attack reach is the weapon range, plus one more cell against buildings. For example,
            // Range 5 against a building reaches 6 cells.
            int attackRadius = definition.Range * Rules.Scale + (Catalog.Get(target.DefinitionId).IsBuilding ? Rules.Scale : 0);
            // Out of reach, buildings give up. Units chase, repathing on their own tick in each
            // 30-tick cycle, set by Id, or whenever the path runs out.
            if (best > (long)attackRadius * attackRadius)
            {
                if (definition.IsBuilding) return false;
                entity.CombatChasing = true;
                if (State.Tick % 30 == entity.Id % 30 || entity.PathIndex >= entity.Path.Count) SetDestination(entity, target.X, target.Y);
                Move(entity, definition.Speed); return true;
            }
            if (entity.Cooldown == 0)
            {
                // Shields absorb damage first. For example, shield 3 and damage 10 gives absorbed
                // 3 and 7 Hp lost.
                int absorbed = Math.Min(target.Shield, definition.Damage);
                target.Shield -= absorbed; target.Hp -= definition.Damage - absorbed; target.LastDamageTick = State.Tick; entity.Cooldown = definition.AttackTicks;
                entity.LastAttackTick = State.Tick; entity.LastAttackX = target.X; entity.LastAttackY = target.Y;
                entity.LastAttackTargetDefinitionId = target.DefinitionId; entity.LastAttackAbsorbed = absorbed;
                // Kills and losses are counted once, on the hit that takes Hp to zero or below,
                // because targets with Hp <= 0 are never chosen.
                if (target.Hp <= 0) { Player(entity.Owner).Kills++; Player(target.Owner).Losses++; }
            }
            return true;
        }

        /// <summary>
        /// Runs one tick of the harvest cycle. A worker walks to a patch side, waits if another
        /// collector is working it, works for HarvestTicks, then carries the cargo to a
        /// headquarters. The patch's Hp serves as its remaining amount.
        /// </summary>
        private void Gather(EntityState entity, EntityDefinition definition)
        {
            EntityState resource = Find(entity.TargetId);
            if (entity.Order == OrderKind.ReturnCargo)
            {
                EntityState dropoff = null; long bestDistance = long.MaxValue;
                EntityState returnTarget = Find(entity.ReturnTargetId);
                // A chosen drop-off that is no longer a live, finished headquarters of the owner
                // is dropped, and the nearest one is searched instead.
                if (returnTarget != null && (returnTarget.Owner != entity.Owner || returnTarget.Hp <= 0 || returnTarget.ConstructionTicks != 0 || Catalog.Get(returnTarget.DefinitionId).Role != EntityRole.Headquarters)) returnTarget = null;
                if (returnTarget != null) { dropoff = returnTarget; bestDistance = Rules.DistanceSquared(entity.X, entity.Y, dropoff.X, dropoff.Y); }
                foreach (EntityState building in State.Entities)
                    if (building.Owner == entity.Owner && building.Hp > 0 && Catalog.Get(building.DefinitionId).Role == EntityRole.Headquarters && building.ConstructionTicks == 0)
                    {
                        long distance = Rules.DistanceSquared(entity.X, entity.Y, building.X, building.Y);
                        // With a valid chosen headquarters, the loop only picks a building when no
                        // drop-off has been set yet; otherwise the nearest finished headquarters
                        // wins.
                        if ((returnTarget == null && distance < bestDistance) || dropoff == null) { bestDistance = distance; dropoff = building; }
                    }
                if (dropoff == null) { entity.Order = OrderKind.Idle; return; }
                // Cargo is delivered within 768 world units of the drop-off centre. Gas goes to
                // Gas, and every other kind goes to Resources.
                if (bestDistance < 768L * 768L)
                {
                    PlayerState owner = Player(entity.Owner);
                    if (entity.CargoKind == ResourceKind.Gas) { owner.Gas += entity.Cargo; owner.GasGathered += entity.Cargo; }
                    else { owner.Resources += entity.Cargo; owner.Gathered += entity.Cargo; }
                    entity.Cargo = 0;
                    bool continueQueue = entity.ReturnTargetId != 0;
                    entity.ReturnTargetId = 0;
                    // A return started by a command or the queue has a nonzero ReturnTargetId.
                    // After delivery the worker moves on to queued orders, or goes idle when it
                    // has no harvest memory. An automatic return after harvesting has 0 and goes
                    // straight back to work.
                    if (continueQueue && (entity.Orders.Count > 0 || entity.TargetId == 0 && entity.HarvestX == 0 && entity.HarvestY == 0)) { entity.Order = OrderKind.Idle; entity.Path.Clear(); AdvanceOrder(entity); return; }
                    ResumeHarvest(entity); return;
                }
                if (entity.PathIndex >= entity.Path.Count) SetDestination(entity, dropoff.X, dropoff.Y);
                Move(entity, definition.Speed); return;
            }
            // A depleted patch sends a loaded worker home first. An empty worker looks for another
            // patch.
            if (resource == null || resource.Hp <= 0)
            {
                if (entity.Cargo > 0) { entity.Order = OrderKind.ReturnCargo; entity.Path.Clear(); return; }
                ResumeHarvest(entity); return;
            }
            // Before work starts, and only on the worker's own tick in each 30-tick cycle, set by
            // Id, a shared patch is swapped for a free one within the balance radius.
            if (entity.WorkTicks == 0 && State.Tick % 30 == entity.Id % 30 && HarvestReservations(entity, resource) > 0 && FindHarvestPatch(entity, resource.X, resource.Y, Rules.ResourceBalanceRadius, true) is EntityState free && free.Id != resource.Id) { entity.TargetId = free.Id; entity.HarvestX = free.X; entity.HarvestY = free.Y; SetDestination(entity, free.X, free.Y); resource = free; }
            // The worker walks until its centre is within one cell length of the patch centre. It
            // repaths only when the current path is used up.
            if (Rules.DistanceSquared(entity.X, entity.Y, resource.X, resource.Y) > (long)Rules.Scale * Rules.Scale) { if (entity.PathIndex >= entity.Path.Count) SetDestination(entity, resource.X, resource.Y); Move(entity, definition.Speed); return; }
            // One collector works a shared patch at a time.
            if (entity.WorkTicks == 0) foreach (EntityState other in State.Entities) if (other.Id != entity.Id && other.Hp > 0 && other.Order == OrderKind.Gather && other.TargetId == resource.Id && other.WorkTicks > 0) return;
            entity.WorkTicks++;
            // If the patch holds less than HarvestAmount, the worker takes the rest and the
            // patch's Hp reaches 0, so it is removed at the end of the tick. The worker then
            // returns its cargo on its own, with ReturnTargetId 0.
            if (entity.WorkTicks >= Rules.HarvestTicks)
            {
                int amount = Math.Min(Rules.HarvestAmount, resource.Hp);
                resource.Hp -= amount; entity.CargoKind = Catalog.Get(resource.DefinitionId).ResourceKind; entity.Cargo += amount; entity.WorkTicks = 0; entity.LastHarvestTick = State.Tick; entity.Order = OrderKind.ReturnCargo; entity.Path.Clear();
            }
        }

        /// <summary>Moves a worker that lost its old resource to another discovered patch, or repositions at the last harvest area if none remains.</summary>
        private void ResumeHarvest(EntityState worker)
        {
            // Looks for the patch to return to. If the old patch is gone and orders are queued,
            // the worker goes idle so the queue advances. Otherwise it searches around the last
            // harvest point, preferring free patches over shared ones.
            EntityState previous = Find(worker.TargetId);
            if (previous == null || previous.Hp <= 0) { if (worker.Orders.Count > 0) { worker.Order = OrderKind.Idle; worker.Path.Clear(); return; } previous = FindHarvestPatch(worker, worker.HarvestX, worker.HarvestY, Rules.ResourceSearchRadius, true) ?? FindHarvestPatch(worker, worker.HarvestX, worker.HarvestY, Rules.ResourceSearchRadius, false); }
            else if (HarvestReservations(worker, previous) > 0) previous = FindHarvestPatch(worker, previous.X, previous.Y, Rules.ResourceBalanceRadius, true) ?? previous;
            worker.WorkTicks = 0;
            if (previous == null) { worker.Order = OrderKind.Idle; worker.TargetId = 0; worker.Path.Clear(); return; }
            worker.Order = OrderKind.Gather; worker.TargetId = previous.Id; worker.HarvestX = previous.X; worker.HarvestY = previous.Y; SetDestination(worker, previous.X, previous.Y);
        }

        /// <summary>
        /// Counts other live workers of the same owner whose Gather or ReturnCargo order targets
        /// this patch. A returning worker keeps its TargetId, so it still holds the patch while
        /// away.
        /// </summary>
        private int HarvestReservations(EntityState worker, EntityState resource)
        {
            int count = 0;
            foreach (EntityState other in State.Entities) if (other.Id != worker.Id && other.Owner == worker.Owner && other.Hp > 0 && other.TargetId == resource.Id && (other.Order == OrderKind.Gather || other.Order == OrderKind.ReturnCargo)) count++;
            return count;
        }

        /// <summary>
        /// Returns the nearest patch of the worker's harvest kind that is live, within searchRadius
        /// cells of the origin, explored by the worker's owner (not necessarily visible now) and,
        /// when freeOnly is set, not held by another worker. It must also have a reachable side.
        /// Ties in distance go to the lower Id.
        /// </summary>
        private EntityState FindHarvestPatch(EntityState worker, int originX, int originY, int searchRadius, bool freeOnly)
        {
            RefreshNavigation();
            List<EntityState> candidates = new List<EntityState>();
            long maximumDistance = searchRadius * (long)Rules.Scale;
            foreach (EntityState entity in State.Entities)
            {
                if (Catalog.Get(entity.DefinitionId).Role != EntityRole.Resource || Catalog.Get(entity.DefinitionId).ResourceKind != worker.HarvestKind || entity.Hp <= 0 || (State.Map.Explored[State.Map.Index(entity.X / Rules.Scale, entity.Y / Rules.Scale)] & (1 << worker.Owner)) == 0 || Rules.DistanceSquared(originX, originY, entity.X, entity.Y) > maximumDistance * maximumDistance) continue;
                if (!freeOnly || HarvestReservations(worker, entity) == 0) candidates.Add(entity);
            }
            candidates.Sort((a, b) => { int order = Rules.DistanceSquared(originX, originY, a.X, a.Y).CompareTo(Rules.DistanceSquared(originX, originY, b.X, b.Y)); return order == 0 ? a.Id.CompareTo(b.Id) : order; });
            // Each candidate may run up to four path searches, so the list is sorted first and the
            // search stops at the first patch that can be reached.
            foreach (EntityState candidate in candidates) if (TryHarvestApproach(worker, candidate, out _, out _)) return candidate;
            return null;
        }

        /// <summary>
        /// Picks the cheapest of the patch's four orthogonal neighbours, tried at x-1, x+1, y-1 and
        /// y+1. The cost is the path length times Scale squared plus the squared distance to the
        /// side centre, and earlier sides win ties. The resource cell must not be
        /// terrain-impassable, and the side must be crossable from it.
        /// </summary>
        private bool TryHarvestApproach(EntityState worker, EntityState resource, out int best, out List<int> route)
        {
            best = -1; route = null;
            int resourceX = resource.X / Rules.Scale, resourceY = resource.Y / Rules.Scale, resourceIndex = State.Map.Index(resourceX, resourceY);
            if (State.Map.Impassable[resourceIndex]) return false;
            long bestCost = long.MaxValue;
            for (int side = 0; side < 4; side++)
            {
                int sideX = resourceX + (side == 0 ? -1 : side == 1 ? 1 : 0), sideY = resourceY + (side == 2 ? -1 : side == 3 ? 1 : 0);
                if (!State.Map.Contains(sideX, sideY)) continue;
                int sideIndex = State.Map.Index(sideX, sideY);
                if (!pathfinder.CanCross(resourceIndex, sideIndex, blocked)) continue;
                List<int> sideRoute = pathfinder.Find(worker.X / Rules.Scale, worker.Y / Rules.Scale, sideX, sideY, blocked);
                // An empty route only counts when the worker already stands on that side cell.
                // Otherwise the side cannot be reached.
                if (sideRoute.Count == 0 && (worker.X / Rules.Scale != sideX || worker.Y / Rules.Scale != sideY)) continue;
                long cost = sideRoute.Count * (long)Rules.Scale * Rules.Scale + Rules.DistanceSquared(worker.X, worker.Y, sideX * Rules.Scale + 128, sideY * Rules.Scale + 128);
                if (cost < bestCost) { bestCost = cost; best = sideIndex; route = sideRoute; }
            }
            return best >= 0;
        }
        private void UpdateVisibility()
        {
            // Visible is recomputed from scratch, while Explored only ever gains bits, so explored
            // cells remain known after units leave.
            MapState map = State.Map; Array.Clear(map.Visible, 0, map.Visible.Length);
            foreach (EntityState entity in State.Entities)
            {
                if (entity.Owner < 0 || entity.Hp <= 0 || Player(entity.Owner).Defeated) continue;
                // Buildings see 9 cells and units 7. Each owner sets its own bit, so a cell can be
                // visible to several players at once.
                int sight = Catalog.Get(entity.DefinitionId).IsBuilding ? 9 : 7, cellX = entity.X / Rules.Scale, cellY = entity.Y / Rules.Scale, flag = 1 << entity.Owner;
                for (int dy = -sight; dy <= sight; dy++) for (int dx = -sight; dx <= sight; dx++)
                    {
                        // Sight is a disc. With sight 7, offset (4,5) is inside because 16 + 25 <=
                        // 49, and (5,5) is outside because 50 > 49.
                        if (dx * dx + dy * dy > sight * sight || !map.Contains(cellX + dx, cellY + dy)) continue;
                        int index = map.Index(cellX + dx, cellY + dy); map.Visible[index] |= flag; map.Explored[index] |= flag;
                    }
            }
        }

        /// <summary>
        /// Marks every player without a live headquarters as defeated. A headquarters still under
        /// construction counts. Defeat is never undone. The match ends when at most one player is
        /// left, with Winner -1 if none.
        /// </summary>
        private void CheckVictory()
        {
            int alive = 0, last = -1;
            foreach (PlayerState player in State.Players)
            {
                bool hasBase = false;
                foreach (EntityState entity in State.Entities) if (entity.Owner == player.Id && entity.Hp > 0 && Catalog.Get(entity.DefinitionId).Role == EntityRole.Headquarters) { hasBase = true; break; }
                if (!hasBase) player.Defeated = true;
                if (!player.Defeated) { alive++; last = player.Id; }
            }
            if (alive <= 1) { State.Finished = true; State.Winner = alive == 1 ? last : -1; }
        }

        /// <summary>
        /// Folds the whole simulation state, in a fixed order, into a 16-digit lowercase hex
        /// string. The -1 markers end each variable-length list, so items cannot slide from one
        /// list into the next. Passive bots and rally routes are only added when present, so states
        /// without them hash without those sections.
        /// </summary>
        public string Hash()
        {
            StateHasher hasher = new StateHasher(); hasher.Add(Rules.Version); hasher.Add(State.Tick); hasher.Add(State.NextEntityId); hasher.Add(State.RandomState); hasher.Add(State.Finished); hasher.Add(State.Winner);
            hasher.Add(State.Map.Width); hasher.Add(State.Map.Height); hasher.Add(State.Map.HeightLevels);
            for (int i = 0; i < State.Map.Elevation.Length; i++) { hasher.Add(State.Map.Elevation[i]); hasher.Add(State.Map.Terrain[i]); hasher.Add(State.Map.BaseBlocked[i]); hasher.Add(State.Map.Ramps[i]); hasher.Add(State.Map.Impassable[i]); hasher.Add(State.Map.Visible[i]); hasher.Add(State.Map.Explored[i]); }
            foreach (MapProp prop in State.Map.Props) { hasher.Add((int)prop.Kind); hasher.Add(prop.X); hasher.Add(prop.Y); hasher.Add(prop.Rotation); hasher.Add(prop.Blocking); }
            hasher.Add(-1);
            foreach (PlayerState player in State.Players)
            {
                hasher.Add(player.Id); hasher.Add(player.Name); hasher.Add((int)player.Faction); hasher.Add(player.Resources); hasher.Add(player.Gas); hasher.Add(player.GasGathered); hasher.Add(player.GasSpent); hasher.Add(player.Gathered); hasher.Add(player.Spent); hasher.Add(player.UnitsCreated); hasher.Add(player.BuildingsCreated); hasher.Add(player.Kills); hasher.Add(player.Losses); hasher.Add(player.Actions); hasher.Add(player.Defeated); foreach (int tick in player.ActionTicks) hasher.Add(tick); hasher.Add(-1);
            }
            foreach (EntityState entity in State.Entities)
            {
                hasher.Add(entity.Id); hasher.Add(entity.Owner); hasher.Add(entity.DefinitionId); hasher.Add(entity.X); hasher.Add(entity.Y); hasher.Add(entity.Hp); hasher.Add(entity.Shield); hasher.Add(entity.Cooldown); hasher.Add(entity.LastDamageTick); hasher.Add((int)entity.Order); hasher.Add(entity.TargetId); hasher.Add(entity.GoalX); hasher.Add(entity.GoalY); hasher.Add(entity.AttackGoalX); hasher.Add(entity.AttackGoalY); hasher.Add(entity.CombatChasing); hasher.Add(entity.CombatTargetId); hasher.Add(entity.Cargo); hasher.Add(entity.ReturnTargetId); hasher.Add((int)entity.CargoKind); hasher.Add((int)entity.HarvestKind); hasher.Add(entity.WorkTicks); hasher.Add(entity.HarvestX); hasher.Add(entity.HarvestY);
                hasher.Add(entity.LastHarvestTick); hasher.Add(entity.LastAttackTick); hasher.Add(entity.LastAttackX); hasher.Add(entity.LastAttackY); hasher.Add(entity.LastAttackTargetDefinitionId); hasher.Add(entity.LastAttackAbsorbed); hasher.Add(entity.MoveBlockedTicks); hasher.Add(entity.YieldTicks); hasher.Add(entity.YieldX); hasher.Add(entity.YieldY); hasher.Add(entity.ConstructionTicks); hasher.Add(entity.ProductionTicks); hasher.Add(entity.HasRally); hasher.Add(entity.RallyX); hasher.Add(entity.RallyY); hasher.Add(entity.RallyTargetId);
                foreach (QueuedOrder order in entity.Orders) { hasher.Add((int)order.Kind); hasher.Add(order.X); hasher.Add(order.Y); hasher.Add(order.TargetId); }
                hasher.Add(-1);
                hasher.Add(entity.PathIndex); foreach (int cell in entity.Path) hasher.Add(cell); hasher.Add(-1);
                foreach (int definition in entity.ProductionQueue) hasher.Add(definition); hasher.Add(-1);
            }
            foreach (PlayerState player in State.Players) if (player.AttacksDisabled) { hasher.Add("passive-bot-v1"); hasher.Add(player.Id); }
            foreach (EntityState entity in State.Entities) if (entity.RallyOrders != null && entity.RallyOrders.Count > 0)
            {
                hasher.Add("rally-route-v1"); hasher.Add(entity.Id); hasher.Add(entity.RallyOrders.Count);
                foreach (QueuedOrder order in entity.RallyOrders) { hasher.Add((int)order.Kind); hasher.Add(order.X); hasher.Add(order.Y); hasher.Add(order.TargetId); }
            }
            return hasher.Value.ToString("x16");
        }
        /// <summary>
        /// Tests whether the unit's collision square, centred at (x, y) in world units, lies inside
        /// the map, can be reached from the current cell, and fits at each corner cell. A unit
        /// leaving a resource footprint is exempt from the blocked tests.
        /// </summary>
        private bool TerrainFree(EntityState unit, int x, int y)
        {
            int radius = Catalog.Get(unit.DefinitionId).CollisionRadius;
            if (x - radius < 0 || y - radius < 0 || x + radius >= State.Map.Width * Rules.Scale || y + radius >= State.Map.Height * Rules.Scale) return false;
            int from = State.Map.Index(unit.X / Rules.Scale, unit.Y / Rules.Scale), to = State.Map.Index(x / Rules.Scale, y / Rules.Scale);
            if (!EscapingResource(unit, x, y, to) && !pathfinder.CanCross(from, to, blocked)) return false;
            for (int corner = 0; corner < 4; corner++)
            {
                int cornerX = x + ((corner & 1) == 0 ? -radius : radius), cornerY = y + ((corner & 2) == 0 ? -radius : radius);
                int cornerCell = State.Map.Index(cornerX / Rules.Scale, cornerY / Rules.Scale);
                if (!EscapingResource(unit, x, y, cornerCell) && !pathfinder.CanOccupy(to, cornerCell, blocked)) return false;
            }
            return true;
        }
        /// <summary>
        /// Is true only for a cell that is blocked by a resource footprint and not by terrain, that
        /// the unit's square currently overlaps, and only when the new position is farther from
        /// that cell's centre. This lets a unit pushed into a patch step out but not deeper in.
        /// </summary>
        private bool EscapingResource(EntityState unit, int x, int y, int cell)
        {
            if (!resourceCells[cell] || State.Map.Impassable[cell]) return false;
            int radius = Catalog.Get(unit.DefinitionId).CollisionRadius, cellMinimumX = cell % State.Map.Width * Rules.Scale, cellMinimumY = cell / State.Map.Width * Rules.Scale;
            if (unit.X + radius <= cellMinimumX || unit.X - radius >= cellMinimumX + Rules.Scale || unit.Y + radius <= cellMinimumY || unit.Y - radius >= cellMinimumY + Rules.Scale) return false;
            return Rules.DistanceSquared(x, y, cellMinimumX + 128, cellMinimumY + 128) > Rules.DistanceSquared(unit.X, unit.Y, cellMinimumX + 128, cellMinimumY + 128);
        }
        /// <summary>
        /// Checks other live colliding entities in the buckets around the destination. Entering
        /// another unit's margin is refused, but a unit already overlapping may move if the
        /// distance grows. For example, with margin 100 and current distance 80, 90 is allowed and
        /// 70 is refused; starting from 120, 90 is refused.
        /// </summary>
        private bool UnitsFree(EntityState unit, int x, int y)
        {
            int radius = Catalog.Get(unit.DefinitionId).CollisionRadius;
            int startCellX = Math.Max(0, x / Rules.Scale - 1) / CombatCellSize, endCellX = Math.Min(State.Map.Width - 1, x / Rules.Scale + 1) / CombatCellSize;
            int startCellY = Math.Max(0, y / Rules.Scale - 1) / CombatCellSize, endCellY = Math.Min(State.Map.Height - 1, y / Rules.Scale + 1) / CombatCellSize;
            for (int cellY = startCellY; cellY <= endCellY; cellY++)
                for (int cellX = startCellX; cellX <= endCellX; cellX++) foreach (EntityState entity in combatCells[cellY * combatWidth + cellX])
            {
                if (entity.Id == unit.Id || entity.Hp <= 0 || Catalog.Get(entity.DefinitionId).CollisionRadius == 0) continue;
                int marginRadius = radius + Catalog.Get(entity.DefinitionId).CollisionRadius;
                long candidateDistance = Rules.DistanceSquared(x, y, entity.X, entity.Y);
                if (candidateDistance >= (long)marginRadius * marginRadius) continue;
                // A blocked mover may back away from neighbors it already touches;
                // the spatial margin still keeps new collisions out of the queue.
                long currentDistance = Rules.DistanceSquared(unit.X, unit.Y, entity.X, entity.Y);
                if (currentDistance >= (long)marginRadius * marginRadius || candidateDistance <= currentDistance) return false;
            }
            return true;
        }
        /// <summary>
        /// Checks TerrainFree every 32 world units along the straight line, including the end point
        /// but not the start. For example, delta (100,40) gives 100 / 32 + 1 = 4 samples at
        /// (25,10), (50,20), (75,30) and (100,40).
        /// </summary>
        private bool TerrainLineFree(EntityState unit, int x, int y)
        {
            int deltaX = x - unit.X, deltaY = y - unit.Y, samples = Math.Max(Math.Abs(deltaX), Math.Abs(deltaY)) / 32 + 1;
            for (int sample = 1; sample <= samples; sample++)
                if (!TerrainFree(unit, unit.X + (int)((long)deltaX * sample / samples), unit.Y + (int)((long)deltaY * sample / samples))) return false;
            return true;
        }

        private bool TryStep(EntityState unit, int dx, int dy, int speed)
        {
            long squaredDistance = (long)dx * dx + (long)dy * dy;
            int distance = Rules.IntegerSqrt(squaredDistance);
            if (distance == 0) return false;

            // Scales the direction to at most speed world units using integer square root. For
            // example, dx 30 and dy 40 give distance 50, and with speed 10 the step is (6,8). A
            // target closer than speed is reached exactly.
            int step = Math.Min(speed, distance), targetX = unit.X + (int)((long)dx * step / distance), targetY = unit.Y + (int)((long)dy * step / distance);
            if (!TerrainFree(unit, targetX, targetY) || !UnitsFree(unit, targetX, targetY)) return false;

            int oldCell = (unit.Y / Rules.Scale / CombatCellSize) * combatWidth + unit.X / Rules.Scale / CombatCellSize, newCell = (targetY / Rules.Scale / CombatCellSize) * combatWidth + targetX / Rules.Scale / CombatCellSize;
            // Moves the unit to its new bucket right away, so units processed later in the same
            // tick collide against its new position.
            if (oldCell != newCell) { combatCells[oldCell].Remove(unit); combatCells[newCell].Add(unit); }
            unit.X = targetX; unit.Y = targetY;
            return true;
        }

        /// <summary>
        /// Moves the unit one tick along its path. It first handles formation slots, timed
        /// sidesteps and recovery after 12 blocked ticks, then skips reached or crowded waypoints.
        /// Last, it steps toward the next waypoint, or swerves by 45 degrees, 90 degrees or along
        /// the axes when the direct step fails.
        /// </summary>
        private void Move(EntityState unit, int speed)
        {
            // A successful swerve repeats for 8 ticks through YieldTicks, so the unit does not
            // jump straight back into the same obstacle.
            bool Steer(int sx, int sy) { if (!TryStep(unit, sx, sy, speed)) return false; unit.YieldX = sx; unit.YieldY = sy; unit.YieldTicks = 8; return true; }
            if (speed <= 0 || unit.Order == OrderKind.Idle && !unit.CombatChasing) return;
            RefreshNavigation();
            // Near a goal already taken by an idle friendly unit, the unit picks a free slot
            // around the formation centre instead.
            if ((unit.Order == OrderKind.Move || unit.Order == OrderKind.AttackMove) && Rules.DistanceSquared(unit.X, unit.Y, unit.GoalX, unit.GoalY) <= 768L * 768 && SettledAtGoal(unit)) ResolveFormationSlot(unit);
            // While sidestepping, every tick counts as blocked, so the recovery steps below can
            // start as soon as the sidestep ends.
            if (unit.YieldTicks > 0) { unit.YieldTicks--; TryStep(unit, unit.YieldX, unit.YieldY, speed); unit.MoveBlockedTicks++; return; }
            if (unit.MoveBlockedTicks >= 12)
            {
                if (SettleBesideFormation(unit)) return;
                if (YieldToTraffic(unit, speed)) return;
                // Repathing clones the whole grid, so it only runs on the unit's own tick in each
                // 30-tick cycle, set by Id.
                if (State.Tick % 30 == unit.Id % 30) RepathAroundIdle(unit);
            }
            while (unit.PathIndex < unit.Path.Count)
            {
                int index = unit.Path[unit.PathIndex];
                bool isLast = unit.PathIndex == unit.Path.Count - 1;
                int cellTargetX = isLast ? unit.GoalX : index % State.Map.Width * Rules.Scale + 128, cellTargetY = isLast ? unit.GoalY : index / State.Map.Width * Rules.Scale + 128;
                // A waypoint that became blocked, for example by a new building, triggers a full
                // replan toward the same goal.
                if (blocked[index]) { SetDestination(unit, unit.GoalX, unit.GoalY); return; }
                long distance = Rules.DistanceSquared(unit.X, unit.Y, cellTargetX, cellTargetY);
                // Waypoints within 96 world units count as reached. One within 192 is also skipped
                // when someone stands on it and the line to the following waypoint is clear.
                if (distance <= 96L * 96) { unit.PathIndex++; continue; }
                if (distance <= 192L * 192 && !UnitsFree(unit, cellTargetX, cellTargetY) && TerrainLineFree(unit, unit.PathIndex + 1 < unit.Path.Count ? unit.Path[unit.PathIndex + 1] % State.Map.Width * Rules.Scale + 128 : unit.GoalX, unit.PathIndex + 1 < unit.Path.Count ? unit.Path[unit.PathIndex + 1] / State.Map.Width * Rules.Scale + 128 : unit.GoalY)) { unit.PathIndex++; continue; }
                break;
            }
            int goalX = unit.GoalX, goalY = unit.GoalY;
            if (unit.PathIndex < unit.Path.Count - 1) { int next = unit.Path[unit.PathIndex]; goalX = next % State.Map.Width * Rules.Scale + 128; goalY = next / State.Map.Width * Rules.Scale + 128; }
            else if (unit.Path.Count == 0 && (unit.X / Rules.Scale != goalX / Rules.Scale || unit.Y / Rules.Scale != goalY / Rules.Scale)) { int arrival = Catalog.Get(unit.DefinitionId).CollisionRadius + 96; if (Rules.DistanceSquared(unit.X, unit.Y, goalX, goalY) > (long)arrival * arrival) return; }
            int dx = goalX - unit.X, dy = goalY - unit.Y;
            bool moved = TryStep(unit, dx, dy, speed);
            bool movedDirectly = moved;
            // (dx-dy, dy+dx) is the direction turned by +45 degrees and scaled by sqrt 2, and the
            // second call turns it by -45. The next line tries the two 90-degree turns.
            if (!moved) moved = Steer(dx - dy, dy + dx) || Steer(dx + dy, dy - dx);
            if (!moved) moved = Steer(-dy, dx) || Steer(dy, -dx);
            if (!moved) moved = Steer(0, speed) || Steer(speed, 0) || Steer(0, -speed) || Steer(-speed, 0);
            // Only a direct step clears the counter. Swerving still counts as blocked, so 12 ticks
            // of detours start the recovery steps.
            unit.MoveBlockedTicks = movedDirectly ? 0 : unit.MoveBlockedTicks + 1;
        }

        /// <summary>A blocked mover close to its final slot settles where it is when it touches an idle unit of its own side.</summary>
        private bool SettleBesideFormation(EntityState unit)
        {
            // The unit must be on a Move or AttackMove with at most two waypoints left, within 512
            // of the formation centre and 384 of its goal, and have a clear line to the goal. A
            // friendly idle unit within the summed radii plus 32 then ends the move where it
            // stands. Setting the goal to the current position lets Step's arrival test finish the
            // order.
            if ((unit.Order != OrderKind.Move && unit.Order != OrderKind.AttackMove) || unit.PathIndex < unit.Path.Count - 2 || Rules.DistanceSquared(unit.X, unit.Y, unit.AttackGoalX, unit.AttackGoalY) > 512L * 512 || Rules.DistanceSquared(unit.X, unit.Y, unit.GoalX, unit.GoalY) > 384L * 384 || !TerrainLineFree(unit, unit.GoalX, unit.GoalY)) return false;
            foreach (EntityState other in State.Entities)
            {
                if (other.Id == unit.Id || other.Owner != unit.Owner || other.Hp <= 0 || other.Order != OrderKind.Idle || other.CombatChasing || Catalog.Get(other.DefinitionId).CollisionRadius == 0) continue;
                int margin = Catalog.Get(other.DefinitionId).CollisionRadius + Catalog.Get(unit.DefinitionId).CollisionRadius + 32;
                if (Rules.DistanceSquared(unit.X, unit.Y, other.X, other.Y) > (long)margin * margin) continue;
                // The queue has reached the final slot.
                unit.GoalX = unit.X;
                unit.GoalY = unit.Y;
                unit.Path.Clear();
                unit.PathIndex = 0;
                unit.MoveBlockedTicks = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries slots on rings 1 to 4 around the formation centre, 128 world units apart, in eight
        /// directions: +x first, then +x+y, +y, -x+y, -x, -x-y, -y and +x-y. The first slot with
        /// free terrain, no unit in the way and a clear straight line becomes the new destination.
        /// If none qualifies, nothing changes.
        /// </summary>
        private void ResolveFormationSlot(EntityState unit)
        {
            int centerX = unit.AttackGoalX, centerY = unit.AttackGoalY;
            for (int ring = 1; ring <= 4; ring++)
            {
                int spacing = ring * 128;
                for (int step = 0; step < 8; step++)
                {
                    int candidateX = centerX + (step == 0 || step == 1 || step == 7 ? spacing : step >= 3 && step <= 5 ? -spacing : 0);
                    int candidateY = centerY + (step >= 1 && step <= 3 ? spacing : step >= 5 && step <= 7 ? -spacing : 0);
                    if (!TerrainFree(unit, candidateX, candidateY) || !UnitsFree(unit, candidateX, candidateY) || !TerrainLineFree(unit, candidateX, candidateY)) continue;
                    SetDestination(unit, candidateX, candidateY);
                    unit.MoveBlockedTicks = 0;
                    return;
                }
            }
        }

        private void RepathAroundIdle(EntityState unit)
        {
            // Works on a copy, so the idle units treated as walls never reach the shared grid. The
            // unit's own cell, and its goal cell when free, keep their normal state so the search
            // can start and end.
            bool[] temporaryBlocked = (bool[])blocked.Clone();
            int ownCell = State.Map.Index(unit.X / Rules.Scale, unit.Y / Rules.Scale);
            foreach (EntityState other in State.Entities)
                if (other.Id != unit.Id && other.Hp > 0 && other.Order == OrderKind.Idle && !other.CombatChasing && Catalog.Get(other.DefinitionId).CollisionRadius > 0)
                    temporaryBlocked[State.Map.Index(other.X / Rules.Scale, other.Y / Rules.Scale)] = true;
            temporaryBlocked[ownCell] = blocked[ownCell];
            int goalCell = State.Map.Index(unit.GoalX / Rules.Scale, unit.GoalY / Rules.Scale);
            if (UnitsFree(unit, unit.GoalX, unit.GoalY)) temporaryBlocked[goalCell] = blocked[goalCell];
            List<int> route = pathfinder.Find(unit.X / Rules.Scale, unit.Y / Rules.Scale, unit.GoalX / Rules.Scale, unit.GoalY / Rules.Scale, temporaryBlocked);
            if (route.Count > 0) { unit.Path = route; unit.PathIndex = 0; unit.MoveBlockedTicks = 0; return; }
            // If no route exists and the order is a move, the same ring slots are tried as in
            // ResolveFormationSlot. A slot is taken only when a route to it exists on the
            // temporary grid.
            if (unit.Order != OrderKind.Move && unit.Order != OrderKind.AttackMove) return;
            // The exact arrival slot may be occupied by a passive unit even though a nearby slot is practical.
            for (int ring = 1; ring <= 4; ring++)
            {
                int spacing = ring * 128;
                for (int step = 0; step < 8; step++)
                {
                    int candidateX = unit.AttackGoalX + (step == 0 || step == 1 || step == 7 ? spacing : step >= 3 && step <= 5 ? -spacing : 0);
                    int candidateY = unit.AttackGoalY + (step >= 1 && step <= 3 ? spacing : step >= 5 && step <= 7 ? -spacing : 0);
                    if (!TerrainFree(unit, candidateX, candidateY) || !UnitsFree(unit, candidateX, candidateY)) continue;
                    route = pathfinder.Find(unit.X / Rules.Scale, unit.Y / Rules.Scale, candidateX / Rules.Scale, candidateY / Rules.Scale, temporaryBlocked);
                    if (route.Count == 0) continue;
                    unit.GoalX = candidateX; unit.GoalY = candidateY; unit.Path = route; unit.PathIndex = 0; unit.MoveBlockedTicks = 0; return;
                }
            }
        }

        /// <summary>
        /// Is true when a live, idle, colliding friendly unit stands within the summed collision
        /// radii of the goal point. Only the goal's bucket and its neighbours are searched.
        /// </summary>
        private bool SettledAtGoal(EntityState unit)
        {
            int goalCellX = unit.GoalX / Rules.Scale / CombatCellSize, goalCellY = unit.GoalY / Rules.Scale / CombatCellSize;
            for (int cellY = Math.Max(0, goalCellY - 1); cellY <= Math.Min((State.Map.Height - 1) / CombatCellSize, goalCellY + 1); cellY++)
                for (int cellX = Math.Max(0, goalCellX - 1); cellX <= Math.Min(combatWidth - 1, goalCellX + 1); cellX++) foreach (EntityState other in combatCells[cellY * combatWidth + cellX])
                {
                    if (other.Id == unit.Id || other.Owner != unit.Owner || other.Hp <= 0 || other.Order != OrderKind.Idle || other.CombatChasing || Catalog.Get(other.DefinitionId).CollisionRadius == 0) continue;
                    int margin = Catalog.Get(unit.DefinitionId).CollisionRadius + Catalog.Get(other.DefinitionId).CollisionRadius;
                    if (Rules.DistanceSquared(unit.GoalX, unit.GoalY, other.X, other.Y) < (long)margin * margin) return true;
                }
            return false;
        }

        /// <summary>
        /// Makes a stuck unit step away from the nearest friendly unit within 512 that is moving,
        /// not working, has a lower Id and heads roughly the same way (positive dot product of goal
        /// vectors). Ties go to the lower Id. Only the higher Id of a pair can yield, so two units
        /// never both step aside for each other. The sidestep lasts 23 ticks.
        /// </summary>
        private bool YieldToTraffic(EntityState unit, int speed)
        {
            EntityState yielding = null; long bestDistance = long.MaxValue;
            int searchCellX = unit.X / Rules.Scale / CombatCellSize, searchCellY = unit.Y / Rules.Scale / CombatCellSize;
            for (int cellY = Math.Max(0, searchCellY - 1); cellY <= Math.Min((State.Map.Height - 1) / CombatCellSize, searchCellY + 1); cellY++)
                for (int cellX = Math.Max(0, searchCellX - 1); cellX <= Math.Min(combatWidth - 1, searchCellX + 1); cellX++) foreach (EntityState other in combatCells[cellY * combatWidth + cellX])
                {
                    if (other.Id >= unit.Id || other.Owner != unit.Owner || other.Hp <= 0 || Catalog.Get(other.DefinitionId).CollisionRadius == 0 || other.Order == OrderKind.Idle || other.WorkTicks > 0 ||
                        (long)(unit.GoalX - unit.X) * (other.GoalX - other.X) + (long)(unit.GoalY - unit.Y) * (other.GoalY - other.Y) <= 0) continue;
                    long distance = Rules.DistanceSquared(unit.X, unit.Y, other.X, other.Y);
                    if (distance > 512L * 512 || distance > bestDistance || (distance == bestDistance && yielding != null && other.Id >= yielding.Id)) continue;
                    yielding = other; bestDistance = distance;
                }
            if (yielding == null) return false;
            int sideX = unit.X - yielding.X, sideY = unit.Y - yielding.Y;
            // If both units stand on the same point, the step direction is set to (0,1), so
            // TryStep gets a nonzero direction.
            if (sideX == 0 && sideY == 0) sideY = 1;
            if (!TryStep(unit, sideX, sideY, speed)) return false;
            unit.YieldX = sideX; unit.YieldY = sideY; unit.YieldTicks = 23; unit.MoveBlockedTicks = 0;
            return true;
        }
    }
}
