using System.Collections.Generic;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation
{
    /// <summary>
    /// The tech matrix data: nodes 1..19, each with a cost, prerequisite nodes and a column and row
    /// placing it on the board. One node may unlock buildings, recipes, or both. A fixed set of
    /// buildings and recipes is available from the start.
    /// </summary>
    public static class BlueprintMatrix
    {
        /// <summary>Building definition ids available from the start.</summary>
        private static readonly HashSet<int> StartingBuildings = new HashSet<int>
        {
            0, 1, 2, 3, 4, 8, 10, 11, 14, 18, 27,
        };

        /// <summary>Recipe ids available from the start.</summary>
        private static readonly HashSet<int> StartingRecipes = new HashSet<int>
        {
            1, 2, 10, 11,
        };

        /// <summary>True when the building is available from the start.</summary>
        public static bool IsStartingBuilding(int definitionId) => StartingBuildings.Contains(definitionId);

        /// <summary>True when the recipe starts the game unlocked.</summary>
        public static bool IsStartingRecipe(int recipeId) => StartingRecipes.Contains(recipeId);

        public static MatrixNode Find(int id)
        {
            // This is a linear search over 19 nodes. An unknown id returns null.
            foreach (MatrixNode node in Nodes)
            {
                if (node.Id == id)
                {
                    return node;
                }
            }
            return null;
        }

        // Arguments: id, name, cost, required nodes, building ids, recipe ids, column, row, licences.
        public static readonly IReadOnlyList<MatrixNode> Nodes = new[]
        {
            new MatrixNode(1, "Logistics I", 15, new int[0], new[] { 6, 7, 37, 38 }, new int[0], 0, 0),
            new MatrixNode(2, "Wiring", 15, new int[0], new[] { 9 }, new int[0], 0, 1),
            new MatrixNode(3, "Metallurgy I", 25, new int[0], new int[0], new[] { 4 }, 0, 2),
            new MatrixNode(4, "Elevation", 40, new[] { 1 }, new[] { 12, 13, 17 }, new int[0], 1, 0),
            new MatrixNode(5, "Fluids", 35, new[] { 1 }, new[] { 15, 16 }, new int[0], 1, 1),
            new MatrixNode(6, "Glassworks", 30, new[] { 2 }, new int[0], new[] { 3 }, 1, 2),
            new MatrixNode(7, "Assembly", 60, new[] { 2, 3 }, new[] { 5 }, new[] { 20 }, 1, 3),
            new MatrixNode(8, "Steel Forming", 90, new[] { 7 }, new int[0], new[] { 12, 21 }, 2, 3),
            new MatrixNode(9, "Electronics", 150, new[] { 6, 8 }, new int[0], new[] { 22 }, 3, 2),
            new MatrixNode(10, "Petrochemistry", 200, new[] { 5, 9 }, new[] { 19, 20 }, new[] { 30, 31 }, 4, 1, 2),
            new MatrixNode(11, "Railways", 250, new[] { 8 }, new[] { 21, 22, 23, 24, 25 }, new int[0], 3, 3, 3),
            new MatrixNode(12, "Hydro Power", 150, new[] { 6 }, new[] { 26 }, new int[0], 2, 2),
            new MatrixNode(13, "Orbital Program", 400, new[] { 10, 11 }, new[] { 28 }, new int[0], 5, 2, 6),
            new MatrixNode(14, "Automation", 60, new[] { 2 }, new[] { 34, 35, 36 }, new int[0], 1, 4),
            new MatrixNode(15, "Light Metals", 120, new[] { 3 }, new int[0], new[] { 5, 6 }, 1, 5),
            new MatrixNode(16, "Solar and Storage", 220, new[] { 6, 15 }, new[] { 30, 31 }, new[] { 23 }, 2, 5, 1),
            new MatrixNode(17, "High-Pressure Steam", 250, new[] { 10 }, new[] { 29 }, new int[0], 5, 1, 2),
            new MatrixNode(18, "Geothermal", 300, new[] { 17 }, new[] { 32 }, new int[0], 6, 1, 3),
            new MatrixNode(19, "Fusion", 800, new[] { 18, 9 }, new[] { 33 }, new[] { 7, 24 }, 7, 1, 8),
        };
    }

    /// <summary>One matrix card: cost, links, and what is unlocked when bought.</summary>
    public sealed class MatrixNode
    {
        public MatrixNode(int id, string name, int cost, int[] requires, int[] buildings, int[] recipes,
            int column, int row, int licenses = 0)
        {
            Id = id;
            Name = name;
            Cost = cost;
            Requires = requires;
            Buildings = buildings;
            Recipes = recipes;
            Column = column;
            Row = row;
            Licenses = licenses;
        }

        /// <summary>Licences attached to this node (0 for most).</summary>
        public int Licenses { get; }
        /// <summary>Node id.</summary>
        public int Id { get; }
        /// <summary>Card title (Logistics, Wiring, Metallurgy, ...).</summary>
        public string Name { get; }
        /// <summary>Price of this node.</summary>
        public int Cost { get; }
        /// <summary>Predecessor node ids.</summary>
        public IReadOnlyList<int> Requires { get; }
        /// <summary>Building definition ids this node unlocks once bought.</summary>
        public IReadOnlyList<int> Buildings { get; }
        /// <summary>Recipe ids this node unlocks once bought.</summary>
        public IReadOnlyList<int> Recipes { get; }
        public int Column { get; }
        public int Row { get; }
    }

    /// <summary>
    /// Lifetime production and consumption totals per item type, saved and loaded with the world.
    /// </summary>
    public sealed class ProductionStats
    {
        /// <summary>
        /// The arrays are sized by the item type count. Casting an ItemType outside that range
        /// throws.
        /// </summary>
        private readonly long[] _produced = new long[ItemTypes.Count];
        private readonly long[] _consumed = new long[ItemTypes.Count];

        public long Produced(ItemType type) => _produced[(int)type];
        public long Consumed(ItemType type) => _consumed[(int)type];
        internal void Produce(ItemType type, int count) => _produced[(int)type] += count;
        internal void Consume(ItemType type, int count) => _consumed[(int)type] += count;

        internal void Save(System.IO.BinaryWriter writer)
        {
            writer.Write(_produced.Length);
            for (int i = 0; i < _produced.Length; i++)
            {
                writer.Write(_produced[i]);
                writer.Write(_consumed[i]);
            }
        }

        internal void Load(System.IO.BinaryReader reader)
        {
            // The stored count may differ from the current number of item types. Extra pairs are
            // read and dropped, and any types missing from the file keep 0.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                long produced = reader.ReadInt64();
                long consumed = reader.ReadInt64();
                if (i < _produced.Length)
                {
                    _produced[i] = produced;
                    _consumed[i] = consumed;
                }
            }
        }
    }
}
