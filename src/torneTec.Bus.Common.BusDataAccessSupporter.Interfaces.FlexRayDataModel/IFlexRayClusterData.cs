/*
 * Declares the cluster-wide FlexRay protocol parameters as typed accessors, so a caller reads a
 * value by passing in a cluster element; Program does this with GColdStartAttempts on K-Matrix
 * clusters. IBusCfgClusterData inherits this interface, so a bus-configuration cluster exposes the
 * same accessors next to its naming data.
 */
using TorneTec.Hbc.Data;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel
{
    /// <summary>
    /// The FlexRay protocol values of a cluster, shared by the K-Matrix and the bus configuration.
    /// </summary>
    public interface IFlexRayClusterData
    {
        /// <summary>
        /// The names follow the FlexRay protocol's parameters: a g prefix marks a global cluster
        /// constant and gd a global duration. Nullable types leave room for a value that is not
        /// set.
        /// </summary>
        IDataAccessor<string> BitCountingPolicy { get; }
        IDataAccessor<int?> DynamicPartLength { get; }
        IDataAccessor<int?> GColdStartAttempts { get; }
        IDataAccessor<int?> GListenNoise { get; }
        IDataAccessor<int?> GMacroInitialOffset { get; }
        IDataAccessor<int?> GMacroPerCycle { get; }
        IDataAccessor<int?> GMaxPayloadLengthDynamic { get; }
        IDataAccessor<int?> GMaxWithoutClockCorrectionFatal { get; }
        IDataAccessor<int?> GMaxWithoutClockCorrectionPassive { get; }
        IDataAccessor<int?> GNetworkManagementVectorLength { get; }
        /// <summary>
        /// The slot and minislot counts and lengths use uint? rather than int?, so negative values
        /// cannot be represented in them.
        /// </summary>
        IDataAccessor<uint?> GNumberOfMinislots { get; }
        IDataAccessor<uint?> GNumberOfStaticSlots { get; }
        IDataAccessor<int?> GOffsetCorrectionStart { get; }
        IDataAccessor<uint?> GPayloadLengthStatic { get; }
        IDataAccessor<int?> GSyncNodeMax { get; }
        IDataAccessor<int?> GdActionPointOffset { get; }
        /// <summary>
        /// GdBit, GdCycle, GdMacrotick, GdSampleClockPeriod and Speed are double?, the only
        /// fractional values here.
        /// </summary>
        IDataAccessor<double?> GdBit { get; }
        IDataAccessor<int?> GdCASRxLowMax { get; }
        IDataAccessor<double?> GdCycle { get; }
        IDataAccessor<int?> GdDynamicSlotIdlePhase { get; }
        IDataAccessor<double?> GdMacrotick { get; }
        IDataAccessor<uint?> GdMinislot { get; }
        IDataAccessor<int?> GdMinislotActionPointOffset { get; }
        IDataAccessor<int?> GdNIT { get; }
        IDataAccessor<double?> GdSampleClockPeriod { get; }
        IDataAccessor<uint?> GdStaticSlot { get; }
        IDataAccessor<int?> GdSymbolWindow { get; }
        IDataAccessor<int?> GdTSSTransmitter { get; }
        IDataAccessor<int?> GdWakeupSymbolRxIdle { get; }
        IDataAccessor<int?> GdWakeupSymbolRxLow { get; }
        IDataAccessor<int?> GdWakeupSymbolRxWindow { get; }
        IDataAccessor<int?> GdWakeupSymbolTxIdle { get; }
        IDataAccessor<int?> GdWakeupSymbolTxLow { get; }
        IDataAccessor<int?> NumberOfCycles { get; }
        IDataAccessor<int?> NumberOfDynamicCycles { get; }
        IDataAccessor<int?> NumberOfStaticCycles { get; }
        /// <summary>
        /// Physical, PhysicalLayer, PhysicalVersion, BitCountingPolicy and
        /// SingleChannelCRCSelection are plain strings, so the type does not restrict their allowed
        /// values.
        /// </summary>
        IDataAccessor<string> Physical { get; }
        IDataAccessor<string> PhysicalLayer { get; }
        IDataAccessor<string> PhysicalVersion { get; }
        IDataAccessor<string> SingleChannelCRCSelection { get; }
        IDataAccessor<double?> Speed { get; }
        IDataAccessor<int?> StaticPartLength { get; }
    }
}
