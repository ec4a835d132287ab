/*
 * Reports a machine's lamp status and turns the reason behind it into text. TryGetStatus
 * dispatches on the entity's concrete type to that type's own status method, and works out power
 * poles here from the power grid they belong to. Describe maps the reason to a suffix, which also
 * depends on the entity's type for some reasons. Callers would pass the reason from TryGetStatus
 * into Describe.
 */
using FenraTix.Simulation;
using FenraTix.Simulation.Entities;

namespace FenraTix.Building
{
    public static class MachineLamps
    {
        // True when the entity has a machine status to report.
        public static bool TryGetStatus(Entity entity, SimWorld world, out MachineStatus status, out StatusReason reason)
        {
            // Type patterns are tried in order, so an entity matching more than one case takes the
            // first.
            switch (entity)
            {
                case CrafterEntity crafter:
                    status = crafter.GetStatus(world, out reason);
                    return true;
                case DrillEntity drill:
                    status = drill.GetStatus(world, out reason);
                    return true;
                case PowerPoleEntity pole:
                    // A pole with no grid, or with a grid whose capacity is zero, counts as an
                    // error with NoPower; any positive capacity counts as working.
                    var grid = world.Power.GridOf(pole);
                    var hasSource = grid != null && grid.CapacityKw > 0;
                    status = hasSource ? MachineStatus.Working : MachineStatus.Error;
                    reason = hasSource ? StatusReason.None : StatusReason.NoPower;
                    return true;
                case StokerBoilerEntity boiler:
                    status = boiler.GetStatus(out reason);
                    return true;
                case WellPumpEntity pump:
                    status = pump.GetStatus(out reason);
                    return true;
                case AnalysisRigEntity rig:
                    status = rig.GetStatus(world, out reason);
                    return true;
                case WellheadEntity wellhead:
                    status = wellhead.GetStatus(world, out reason);
                    return true;
                default:
                    // These values are only placeholders for the out parameters; a false return
                    // means the caller should not use them.
                    status = MachineStatus.Error;
                    reason = StatusReason.None;
                    return false;
            }
        }

        /// <summary>
        /// Each text starts with a dash separator, so callers can append it straight after a
        /// machine's name or status.
        /// </summary>
        public static string Describe(StatusReason reason, Entity entity)
        {
            switch (reason)
            {
                case StatusReason.WaitingForInput: return " – waiting for input";
                case StatusReason.OutputBlocked: return " – output full";
                case StatusReason.WrongMaterial: return " – wrong material at the input";
                case StatusReason.NoPower:
                    // Drills carry on at a reduced rate without power, so their message differs
                    // from that of other machines.
                    return entity is DrillEntity ? " – no power: hand-cranked at 25%" : " – no power: cable it to a pole or a powered machine";
                // The figure shown is the entity's PowerSatisfaction divided by ten.
                case StatusReason.LowPower: return $" – low power ({entity.PowerSatisfaction / 10}%)";
                case StatusReason.NoFuel: return " – no coal";
                case StatusReason.NoWater: return " – no water: a Well Pump next to it or joined by pipes";
                case StatusReason.NotConnected:
                    if (entity is WellPumpEntity) return " – no Stoker Boiler next to it or in its pipes";
                    // NotConnected also covers missing pipe partners: a pump lacks a boiler and a
                    // wellhead lacks a Cracker.
                    return entity is WellheadEntity ? " – no Cracker in its pipes" : " – not cabled";
                case StatusReason.Standby: return " – standby: nothing on its grid needs power";
                case StatusReason.HandCranked: return " – no power: hand-cranked at 25% (cable it for full speed)";
                case StatusReason.NoCrude: return " – no crude: join it by pipes to a Wellhead on an oil Depot";
                // None and any reason not listed here add nothing to the text.
                default: return "";
            }
        }
    }
}
