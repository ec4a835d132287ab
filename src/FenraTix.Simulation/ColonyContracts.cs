/*
 * Keeps a board of three offers that are rebuilt from the seed and the completed count whenever
 * that count changes, so offers are never stored. A caller opens one with Choose, then feeds items
 * through TryDeliver; each accepted item raises the first unfilled matching line and the Delivered
 * callback, and the last one credits licences, clears Active, records the tick and rolls the next
 * board. Save writes only the counters, the open index and per-line progress. Load must restore
 * Completed before rolling, so it regenerates the same cards the progress belongs to.
 */
using System;
using System.Collections.Generic;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Random;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation
{
    /// <summary>
    /// The colony's offers: random requests a player picks one from, and delivers item by item while
    /// a request is open. Finishing one pays its licences and rolls new offers. Generated from the
    /// world seed and how many requests are done, a pure formula, so peers that agree on the seed
    /// agree on the board.
    /// </summary>
    public sealed class ColonyContracts
    {
        public const int OfferCount = 3;
        private readonly List<Contract> _offers = new List<Contract>();
        private readonly ulong _seed;

        public ColonyContracts(ulong seed)
        {
            _seed = seed;
            RollOffers();
        }

        public IReadOnlyList<Contract> Offers => _offers;
        /// <summary>
        /// Index into Offers of the open contract; -1 means none is open.
        /// </summary>
        public int Active { get; private set; } = -1;

        internal Action<ItemType> Delivered { get; set; }
        public Contract ActiveContract => Active < 0 ? null : _offers[Active];
        public int Completed { get; private set; }
        public long Licenses { get; private set; }

        /// <summary>Tick at which the last contract was finished; -1 while none has been.</summary>
        public long LastLiftOffTick { get; private set; } = -1;

        internal void Choose(int offer)
        {
            // An out-of-range index is ignored, and so is any call while a contract is open, so
            // the choice holds until that contract is finished.
            if (offer >= 0 && offer < _offers.Count && Active < 0)
            {
                Active = offer;
            }
        }

        /// <summary>True when the item advances the open contract.</summary>
        public bool Wants(ItemType type)
        {
            Contract contract = ActiveContract;
            for (int i = 0; contract != null && i < contract.Types.Count; i++)
            {
                // Only lines still short of their amount count, so a fully delivered line refuses
                // further items of its type.
                if (contract.Types[i] == type && contract.Delivered[i] < contract.Amounts[i])
                {
                    return true;
                }
            }
            return false;
        }

        internal bool TryDeliver(ItemType type, long tick)
        {
            if (!Wants(type))
            {
                return false;
            }
            Contract contract = ActiveContract;
            // Wants has just returned true, so IndexOf finds an unfilled matching line here rather
            // than falling back to 0.
            contract.Delivered[IndexOf(contract, type)]++;
            Delivered?.Invoke(type);
            if (contract.IsDone)
            {
                Licenses += contract.Licenses;
                Completed++;
                Active = -1;
                LastLiftOffTick = tick;
                // Completed was raised first, so the new board uses a new seed and may reach a
                // higher tier.
                RollOffers();
            }
            return true;
        }

        internal bool SpendLicenses(int count)
        {
            // All-or-nothing: too few licences spends none.
            if (Licenses < count)
            {
                return false;
            }
            Licenses -= count;
            return true;
        }

        private static int IndexOf(Contract contract, ItemType type)
        {
            for (int i = 0; i < contract.Types.Count; i++)
            {
                if (contract.Types[i] == type && contract.Delivered[i] < contract.Amounts[i])
                {
                    return i;
                }
            }
            return 0;
        }

        // Offers scale with progress: later requests ask for bigger tiers.
        private static readonly ItemType[][] Tiers =
        {
            new[] { ItemType.CastIron, ItemType.RefinedCopper, ItemType.IronRod, ItemType.CopperWire },
            new[] { ItemType.FusedGlass, ItemType.IndustrialConcrete, ItemType.TemperedSteel, ItemType.IronRod },
            new[] { ItemType.RolledSteelPlate, ItemType.StructuralGirder, ItemType.TemperedSteel, ItemType.CopperWire },
            new[] { ItemType.MicroLogicBoard, ItemType.SyntheticPolymer, ItemType.PressurizedFuel, ItemType.StructuralGirder },
        };

        private void RollOffers()
        {
            _offers.Clear();
            // The generator seed depends only on the world seed and Completed, so equal inputs
            // always give equal boards.
            var rng = new Pcg32(IntNoise.Derive(_seed, (uint)(7000 + Completed)), 54);
            // Three completions per tier, capped at the last. For example, Completed 7 gives tier
            // 2, and Completed 12 gives 4, capped to 3.
            int tier = Math.Min(Tiers.Length - 1, Completed / 3);
            for (int o = 0; o < OfferCount; o++)
            {
                // The pool index is drawn with bounds tier-1 (floored at 0) and tier+1. For
                // example, tier 2 calls Range(1, 3).
                ItemType[] pool = Tiers[rng.Range(Math.Max(0, tier - 1), tier + 1)];
                int lines = rng.Range(1, 4);
                var types = new List<ItemType>();
                var amounts = new List<int>();
                for (int i = 0; i < lines; i++)
                {
                    ItemType type = pool[rng.Range(0, pool.Length)];
                    // A repeated draw is skipped, so a card can end with fewer lines than were
                    // drawn.
                    if (!types.Contains(type))
                    {
                        types.Add(type);
                        // The amount scales with tier. For example, a draw of 10 at tier 2 gives
                        // 10 × 20 × 3 = 600.
                        amounts.Add(rng.Range(5, 16) * 20 * (1 + tier));
                    }
                }
                // The reward is lines kept times (1 + tier). For example, two lines at tier 2 pay
                // 6 licences.
                _offers.Add(new Contract(types.ToArray(), amounts.ToArray(), types.Count * (1 + tier)));
            }
        }

        internal void Save(System.IO.BinaryWriter writer)
        {
            // Cards are not written; Load rebuilds them from Completed, so only progress needs
            // storing.
            writer.Write(Completed);
            writer.Write(Licenses);
            writer.Write(LastLiftOffTick);
            writer.Write(Active);
            foreach (Contract contract in _offers)
            {
                writer.Write(contract.Delivered.Length);
                foreach (int d in contract.Delivered)
                {
                    writer.Write(d);
                }
            }
        }

        internal void Load(System.IO.BinaryReader reader)
        {
            Completed = reader.ReadInt32();
            Licenses = reader.ReadInt64();
            LastLiftOffTick = reader.ReadInt64();
            // Rolling here, after Completed is read and before progress is applied, recreates the
            // cards the saved counts refer to.
            RollOffers();
            Active = reader.ReadInt32();
            foreach (Contract contract in _offers)
            {
                int lines = reader.ReadInt32();
                for (int i = 0; i < lines; i++)
                {
                    int value = reader.ReadInt32();
                    // Values beyond this card's line count are still read, keeping the stream
                    // aligned for the next card.
                    if (i < contract.Delivered.Length)
                    {
                        contract.Delivered[i] = value;
                    }
                }
            }
        }

        /// <summary>One request board card: the requested lines, progress, and finished status.</summary>
        public sealed class Contract
        {
            internal Contract(ItemType[] types, int[] amounts, int licenses)
            {
                Types = types;
                Amounts = amounts;
                // Progress starts at zero for each line.
                Delivered = new int[types.Length];
                Licenses = licenses;
            }
            public IReadOnlyList<ItemType> Types { get; }
            public IReadOnlyList<int> Amounts { get; }
            internal int[] Delivered { get; }
            public int DeliveredOf(int index) => Delivered[index];
            public int Licenses { get; }
            public bool IsDone
            {
                get
                {
                    // True only once every line has reached its amount.
                    for (int i = 0; i < Types.Count; i++)
                    {
                        if (Delivered[i] < Amounts[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }
    }
}
