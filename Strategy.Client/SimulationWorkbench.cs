/*
 * Holds client-side helpers for selection and production. ControlGroups keeps ten sorted id lists
 * and reports when the same group is recalled twice in quick succession. ProductionPlanner
 * remembers single-building train commands that have been sent but not yet resolved. It counts
 * their costs, population and queue time against the player, then picks the building in the
 * selection that would finish a new unit soonest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Strategy.Core;

namespace Strategy.Client
{
    [Serializable]
    public sealed class HotkeyBinding
    {
        public string Action;
        public int Key;
    }
    public sealed class ControlGroups
    {
        /// <summary>
        /// Indexes 0 to 9; other indexes throw.
        /// </summary>
        private readonly List<int>[] groups = new List<int>[10];
        private int lastRecalled = -1;
        private double lastTime;
        public ControlGroups()
        {
            for (int i = 0; i < groups.Length; i++) groups[i] = new List<int>();
        }
        public void Assign(int index, IEnumerable<int> ids, bool append)
        {
            // Ids are kept once each and sorted, whether the list replaced the group or was
            // appended to it.
            if (!append) groups[index].Clear();
            foreach (int id in ids)
                if (!groups[index].Contains(id)) groups[index].Add(id);
            groups[index].Sort();
        }
        public List<int> Recall(int index, Func<int, bool> exists, double time, out bool centerCamera)
        {
            // Ids that fail exists are dropped from the group for good, not just from the returned
            // copy.
            groups[index].RemoveAll(id => !exists(id));
            // A repeat recall of the same group less than .35 apart in time asks the caller to
            // centre the camera.
            centerCamera = lastRecalled == index && time - lastTime < .35;
            lastRecalled = index;
            lastTime = time;
            return new List<int>(groups[index]);
        }
        public int Count(int index) { return groups[index].Count; }
    }
    public sealed class ProductionPlanner
    {
        private readonly Dictionary<int, GameCommand> pending = new Dictionary<int, GameCommand>();
        public void Clear() { pending.Clear(); }
        public void Queued(GameCommand command)
        {
            // Only Train commands aimed at exactly one building are tracked, keyed by Sequence, so
            // a repeated Sequence replaces the earlier entry; Resolve removes it.
            if (command.Kind == CommandKind.Train && command.EntityIds.Length == 1) pending[command.Sequence] = command;
        }
        public void Resolve(GameCommand command) { pending.Remove(command.Sequence); }
        /// <summary>
        /// Returns 0 when nothing can be trained: the player is missing, defeated or out of funds,
        /// the game is over, the unit is unknown, or no eligible building has room.
        /// </summary>
        public int Choose(Simulation game, int playerId, IEnumerable<int> selection, int unitId)
        {
            var player = game.Player(playerId);
            EntityDefinition unit;
            if (player == null || player.Defeated || game.State.Finished ||
                !Catalog.TryGet(unitId, out unit) || unit.IsBuilding || unit.Role == EntityRole.Resource) return 0;
            int resources = player.Resources, gas = player.Gas, pop = game.Population(playerId, true);
            foreach (var command in pending.Values)
                if (command.PlayerId == playerId)
                {
                    var queued = Catalog.Get(command.DefinitionId);
                    resources -= queued.Cost; gas -= queued.GasCost; pop++;
                }
            // pop counts pending orders too.
            if (resources < unit.Cost || gas < unit.GasCost || pop >= Rules.PopulationLimit) return 0;
            int best = 0; long bestFinish = long.MaxValue;
            foreach (int id in selection)
            {
                var entity = game.Find(id);
                var definition = entity == null ? null : Catalog.Get(entity.DefinitionId);
                if (entity == null || entity.Hp <= 0 || entity.Owner != playerId ||
                    entity.ConstructionTicks != 0 || !Catalog.CanProduce(definition, unit)) continue;
                int count = entity.ProductionQueue.Count;
                // Queue time is the remaining ProductionTicks + 1, plus TrainTicks + 1 for each
                // later entry; for example, 10 remaining and one 20-tick item give 11 + 21 = 32.
                long finish = count == 0 ? 0 : entity.ProductionTicks + 1;
                for (int i = 1; i < count; i++)
                    finish += Catalog.Get(entity.ProductionQueue[i]).TrainTicks + 1;
                foreach (var command in pending.Values)
                    if (command.PlayerId == playerId && command.EntityIds[0] == id)
                    {
                        count++;
                        finish += Catalog.Get(command.DefinitionId).TrainTicks + 1;
                    }
                // Buildings with five or more queued or pending items are skipped.
                if (count >= 5) continue;
                // Ties go to the lowest id.
                if (finish < bestFinish || (finish == bestFinish && (best == 0 || id < best)))
                {
                    best = id; bestFinish = finish;
                }
            }
            return best;
        }
    }
}
