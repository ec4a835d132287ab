/*
 * Checks the simulation's building blocks in isolation. It covers ColonyContracts offers, choosing
 * and delivering; ProductionStats and ColonyContracts saved back to back on one stream; and how an
 * Inventory fills and empties its slots. Boards are compared as rendered strings, and Deliver
 * completes a chosen offer one unit at a time.
 */
using System.IO;
using System.Linq;
using FenraTix.Simulation;
using FenraTix.Simulation.Items;
using Xunit;

namespace FenraTix.Tests;

/// <summary>The rules the simulation's jobs rest on: contracts, stats and inventories.</summary>
public class SimulationRulesTests
{
    /// <summary>
    /// Renders every offer as comma-separated type-x-amount pairs, with offers separated by " | ",
    /// so two boards compare as plain strings.
    /// </summary>
    private static string Board(ColonyContracts contracts) => string.Join(" | ", contracts.Offers.Select(o =>
        string.Join(",", o.Types.Zip(o.Amounts, (t, a) => $"{t}x{a}"))));

    [Fact]
    public void OffersAreTheSameForTheSameSeedAndRollAnewOnceOneIsCompleted()
    {
        var a = new ColonyContracts(42);
        Assert.Equal(Board(a), Board(new ColonyContracts(42)));
        Assert.NotEqual(Board(a), Board(new ColonyContracts(43)));

        string before = Board(a);
        // Completing offer 0 counts one completion and replaces the board.
        Deliver(a, 0);
        Assert.Equal(1, a.Completed);
        Assert.NotEqual(before, Board(a));
    }

    [Fact]
    public void DeliveringAnOrderItemByItemCompletesItAndPaysItsLicences()
    {
        var contracts = new ColonyContracts(7);
        ColonyContracts.Contract offer = contracts.Offers[1];
        // Nothing is accepted before an offer is chosen.
        Assert.False(contracts.TryDeliver(offer.Types[0], 5));

        contracts.Choose(1);
        Assert.Same(offer, contracts.ActiveContract);
        var delivered = new List<ItemType>();
        contracts.Delivered = delivered.Add;
        Assert.False(contracts.TryDeliver(ItemType.Iridium, 5));
        for (int line = 0; line < offer.Types.Count; line++)
        {
            for (int i = 0; i < offer.Amounts[line]; i++)
            {
                // Each call delivers one unit. The 100 is the tick, which comes back as
                // LastLiftOffTick once the last unit lands.
                Assert.True(contracts.TryDeliver(offer.Types[line], 100));
            }
        }
        Assert.Equal(offer.Amounts.Sum(), delivered.Count);
        Assert.True(offer.IsDone);
        Assert.Equal(offer.Licenses, contracts.Licenses);
        Assert.Equal(100, contracts.LastLiftOffTick);
        Assert.Null(contracts.ActiveContract);
        // All licences were paid at once. Spending 1 succeeds and leaves offer.Licenses - 1, too
        // few for a second spend of offer.Licenses.
        Assert.True(contracts.SpendLicenses(1));
        Assert.False(contracts.SpendLicenses(offer.Licenses));
    }

    [Fact]
    public void StatsAndContractsComeBackEqualFromTheirOwnSave()
    {
        var stats = new ProductionStats();
        stats.Produce(ItemType.CastIron, 12);
        stats.Consume(ItemType.Ferrite, 5);
        var contracts = new ColonyContracts(99);
        Deliver(contracts, 2);
        contracts.Choose(0);
        // The 3 is a tick, so this delivers a single unit, which DeliveredOf(0) reports as 1 after
        // loading.
        contracts.TryDeliver(contracts.ActiveContract.Types[0], 3);

        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        stats.Save(writer);
        contracts.Save(writer);
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        var statsCopy = new ProductionStats();
        statsCopy.Load(reader);
        // The copy is built on the same seed before Load, and the loads run in the order Save
        // wrote.
        var contractsCopy = new ColonyContracts(99);
        contractsCopy.Load(reader);

        // Position equals Length only if the two loads consumed exactly the bytes the two saves
        // wrote.
        Assert.Equal(stream.Length, stream.Position);
        Assert.Equal(12, statsCopy.Produced(ItemType.CastIron));
        Assert.Equal(5, statsCopy.Consumed(ItemType.Ferrite));
        Assert.Equal(Board(contracts), Board(contractsCopy));
        Assert.Equal((contracts.Completed, contracts.Licenses, contracts.Active), (contractsCopy.Completed, contractsCopy.Licenses, contractsCopy.Active));
        Assert.Equal(1, contractsCopy.ActiveContract.DeliveredOf(0));
    }

    [Fact]
    public void AnInventoryStacksWhatFitsAndRefusesWhatHasNoRoom()
    {
        var inventory = new Inventory(2);
        // Two slots of up to 100 each. The first 60 go into slot 0, then the 120 split into 40
        // that top it up to 100 and 80 in slot 1.
        Assert.Equal(60, inventory.Add(ItemType.CastIron, 60));
        Assert.Equal(120, inventory.Add(ItemType.CastIron, 120));
        Assert.Equal((100, 80), (inventory.CountAt(0), inventory.CountAt(1)));
        // Ferrite gets nothing because both slots already hold CastIron. The next 50 CastIron find
        // only the 20 left in slot 1.
        Assert.Equal(0, inventory.Add(ItemType.Ferrite, 5));
        Assert.Equal(20, inventory.Add(ItemType.CastIron, 50));
        Assert.Equal(200, inventory.CountOf(ItemType.CastIron));

        // Removing 150 of 200 empties one slot, which goes back to None, and leaves 50.
        Assert.Equal(150, inventory.Remove(ItemType.CastIron, 150));
        Assert.Equal(ItemType.None, inventory.TypeAt(1));
        Assert.Equal(50, inventory.Total);
        // Removal returns what it took, capped by what is there: 80 are asked for and 50 taken.
        Assert.Equal(50, inventory.Remove(ItemType.CastIron, 80));
    }

    /// <summary>Chooses an offer and delivers all of it.</summary>
    private static void Deliver(ColonyContracts contracts, int offer)
    {
        contracts.Choose(offer);
        ColonyContracts.Contract contract = contracts.ActiveContract;
        for (int line = 0; line < contract.Types.Count; line++)
        {
            // Each call hands in one unit at tick 1 until the line refuses more.
            while (contracts.TryDeliver(contract.Types[line], 1))
            {
            }
        }
    }
}
