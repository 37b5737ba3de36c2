/*
 * Each call builds a fresh list of commands from the current simulation state and never changes
 * that state itself. It sorts the player's living entities into workers, army, finished
 * headquarters and production buildings, then works through its goals in a fixed order: gathering,
 * worker training, one production building, soldier training and finally the attack. A local copy
 * of the player's resources is lowered by each command it issues, so later goals only spend what
 * earlier ones left. Nearest picks gather and attack targets, and FindBuildCell picks where to
 * build.
 */
using System;
using System.Collections.Generic;

namespace Strategy.Core
{
    /// <summary>
    /// The offline opponent. It only reads the simulation and answers with commands, so its
    /// decisions go through the same input delay as a player's. It gathers with idle workers,
    /// keeps training workers and soldiers, adds production buildings, and from 2:00 on sends its
    /// idle army at the nearest enemy headquarters.
    /// </summary>
    public static class SimpleBot
    {
        private const int FirstAttackTick = 7200, WorkerTarget = 10, ArmyWave = 6, ProductionTarget = 2;

        /// <summary>
        /// Returns an empty list, not null, on turns it skips and once the player is missing,
        /// defeated or the game is over.
        /// </summary>
        public static IEnumerable<GameCommand> Commands(Simulation simulation, int player, int turn)
        {
            List<GameCommand> commands = new List<GameCommand>();
            PlayerState self = simulation.Player(player);
            // A bot thinks every fifth turn, which is enough and keeps its input small.
            if (self == null || self.Defeated || simulation.State.Finished || turn % 5 != 0) return commands;
            // The else-if chain puts each entity in at most one list. Headquarters count only once
            // construction is done, but production buildings count while still being built, so one
            // under construction already counts toward ProductionTarget and no second one is
            // ordered for it.
            List<EntityState> workers = new List<EntityState>(), army = new List<EntityState>(), headquarters = new List<EntityState>(), production = new List<EntityState>();
            foreach (EntityState entity in simulation.State.Entities)
            {
                if (entity.Owner != player || entity.Hp <= 0) continue;
                EntityRole role = Catalog.Get(entity.DefinitionId).Role;
                if (role == EntityRole.Worker) workers.Add(entity);
                else if (role == EntityRole.Soldier || role == EntityRole.Ranged) army.Add(entity);
                else if (role == EntityRole.Headquarters && entity.ConstructionTicks == 0) headquarters.Add(entity);
                else if (role == EntityRole.Production) production.Add(entity);
            }
            // Spending is tracked locally because none of the commands has taken effect yet;
            // without this, several trains and a build could all be issued against the same
            // resources in one turn.
            int resources = self.Resources;
            foreach (EntityState worker in workers)
            {
                // A worker with any other order is left alone. A worker that sees no mineral patch
                // stays idle and is tried again on the next thinking turn.
                if (worker.Order != OrderKind.Idle) continue;
                EntityState patch = Nearest(simulation, worker, (entity, definition) => definition.Role == EntityRole.Resource && definition.ResourceKind == ResourceKind.Minerals && simulation.IsVisible(player, entity));
                if (patch != null) commands.Add(new GameCommand { Kind = CommandKind.Gather, EntityIds = new[] { worker.Id }, TargetId = patch.Id });
            }
            EntityDefinition workerDefinition = Catalog.Get(Catalog.Id(self.Faction, EntityRole.Worker)), soldier = Catalog.Get(Catalog.Id(self.Faction, EntityRole.Soldier)), productionDefinition = Catalog.Get(Catalog.Id(self.Faction, EntityRole.Production));
            // Every item queued in a finished headquarters counts as a worker. For example, with 8
            // workers and two headquarters, one holding 1 item, the empty one trains a ninth and
            // the total reaches 10, so no more are ordered.
            int queuedWorkers = 0;
            foreach (EntityState building in headquarters) queuedWorkers += building.ProductionQueue.Count;
            foreach (EntityState building in headquarters)
                if (building.ProductionQueue.Count == 0 && workers.Count + queuedWorkers < WorkerTarget && resources >= workerDefinition.Cost)
                {
                    commands.Add(new GameCommand { Kind = CommandKind.Train, EntityIds = new[] { building.Id }, DefinitionId = workerDefinition.Id });
                    resources -= workerDefinition.Cost; queuedWorkers++;
                }
            // The check asks for enough to pay for both the building and a soldier, but only the
            // building's cost is taken off here; the soldier step below spends the rest.
            if (production.Count < ProductionTarget && headquarters.Count > 0 && workers.Count > 0 && resources >= productionDefinition.Cost + soldier.Cost)
            {
                // The first finished headquarters in entity order is the base for building, and
                // also the point the attack measures from.
                EntityState home = headquarters[0];
                if (FindBuildCell(simulation, player, productionDefinition.Id, home, out int cellX, out int cellY))
                {
                    EntityState builder = workers[0];
                    // Picks the worker nearest to the build point at cellX * Rules.Scale + 128;
                    // the strict comparison keeps the earlier worker on a tie.
                    foreach (EntityState worker in workers) if (Rules.DistanceSquared(worker.X, worker.Y, cellX * Rules.Scale + 128, cellY * Rules.Scale + 128) < Rules.DistanceSquared(builder.X, builder.Y, cellX * Rules.Scale + 128, cellY * Rules.Scale + 128)) builder = worker;
                    commands.Add(new GameCommand { Kind = CommandKind.Build, EntityIds = new[] { builder.Id }, DefinitionId = productionDefinition.Id, X = cellX * Rules.Scale + 128, Y = cellY * Rules.Scale + 128 });
                    resources -= productionDefinition.Cost;
                }
            }
            // Only finished buildings train soldiers. Each building gets at most one new soldier
            // per thinking turn, and only while its queue holds fewer than 2 items.
            foreach (EntityState building in production)
                if (building.ConstructionTicks == 0 && building.ProductionQueue.Count < 2 && resources >= soldier.Cost)
                {
                    commands.Add(new GameCommand { Kind = CommandKind.Train, EntityIds = new[] { building.Id }, DefinitionId = soldier.Id });
                    resources -= soldier.Cost;
                }
            if (simulation.State.Tick >= FirstAttackTick && !self.AttacksDisabled && headquarters.Count > 0)
            {
                List<int> idle = new List<int>();
                // Units already chasing a fight are left out, so an attack order does not pull
                // them away from it.
                foreach (EntityState unit in army) if (unit.Order == OrderKind.Idle && !unit.CombatChasing) idle.Add(unit.Id);
                // Owner >= 0 leaves out unowned entities. Unfinished enemy headquarters also
                // qualify, because only the role is checked.
                EntityState enemy = Nearest(simulation, headquarters[0], (entity, definition) => entity.Owner >= 0 && entity.Owner != player && definition.Role == EntityRole.Headquarters && !simulation.Player(entity.Owner).Defeated);
                // No order is given until at least 6 units are idle; then all idle units go
                // together to the enemy headquarters' position.
                if (enemy != null && idle.Count >= ArmyWave) commands.Add(new GameCommand { Kind = CommandKind.AttackMove, EntityIds = idle.ToArray(), X = enemy.X, Y = enemy.Y });
            }
            return commands;
        }

        /// <summary>
        /// A linear scan over every living entity by squared distance. The strict comparison keeps
        /// the first one found on a tie, and the result is null when nothing matches.
        /// </summary>
        private static EntityState Nearest(Simulation simulation, EntityState from, Func<EntityState, EntityDefinition, bool> wanted)
        {
            EntityState best = null; long bestDistance = long.MaxValue;
            foreach (EntityState entity in simulation.State.Entities)
            {
                if (entity.Hp <= 0 || !wanted(entity, Catalog.Get(entity.DefinitionId))) continue;
                long distance = Rules.DistanceSquared(from.X, from.Y, entity.X, entity.Y);
                if (distance < bestDistance) { bestDistance = distance; best = entity; }
            }
            return best;
        }

        /// <summary>Tries cells in rings 4 to 7 around the headquarters, toward the map centre first.</summary>
        private static bool FindBuildCell(Simulation simulation, int player, int definitionId, EntityState home, out int cellX, out int cellY)
        {
            // The toward signs flip the offsets so that positive dx and dy point at the map
            // centre; a headquarters exactly on the middle line gets -1.
            int homeX = home.X / Rules.Scale, homeY = home.Y / Rules.Scale, towardX = homeX < simulation.State.Map.Width / 2 ? 1 : -1, towardY = homeY < simulation.State.Map.Height / 2 ? 1 : -1;
            for (int ring = 4; ring <= 7; ring++)
                for (int dy = ring; dy >= -ring; dy--)
                    for (int dx = ring; dx >= -ring; dx--)
                    {
                        // Skips cells inside the ring, so only the square's border is tried. With
                        // home at (10,10) on a 64 by 64 map, the first cell tried is (14,14), then
                        // (13,14).
                        if (Math.Abs(dx) != ring && Math.Abs(dy) != ring) continue;
                        cellX = homeX + dx * towardX; cellY = homeY + dy * towardY;
                        if (simulation.CanBuild(player, definitionId, cellX, cellY)) return true;
                    }
            // Both outputs must be assigned before returning; 0,0 means nothing here, since the
            // caller checks the result.
            cellX = cellY = 0;
            return false;
        }
    }
}
