/*
 * IBusCfgEntities is the single entry point to the bus configuration, with one member per entity
 * type. Each type pairs a Data interface of IDataAccessor properties with, for most types, a
 * Relations interface of IRelationAccessor properties. Values are read by passing an element to an
 * accessor, and links by calling Children on a relation; Program does this with Element.Data.Id,
 * Frame.Data.ECUFrameId and the frame's port and signal-instance relations. The data interfaces
 * inherit from each other, so an accessor declared on IBusCfgElementData is reachable from every
 * more specific data interface.
 */
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel
{
    /// <summary>
    /// The entity types of the bus configuration.
    /// </summary>
    public interface IBusCfgEntities
    {
        /// <summary>
        /// Element, AbstractNamedElement and AbstractPort derive from IAbstractBusEntity, and all
        /// the other entries derive from IBusEntity.
        /// </summary>
        IBusCfgElement Element { get; }
        IBusCfgAbstractNamedElement AbstractNamedElement { get; }
        IBusCfgRoot Root { get; }
        IBusCfgProjectSettings ProjectSettings { get; }
        IBusCfgCluster Cluster { get; }
        IBusCfgChannel Channel { get; }
        IBusCfgECU ECU { get; }
        IBusCfgAbstractPort AbstractPort { get; }
        IBusCfgOutPort OutPort { get; }
        IBusCfgInPort InPort { get; }
        IBusCfgFrame Frame { get; }
        IBusCfgLPDU LPDU { get; }
        IBusCfgSignal Signal { get; }
        IBusCfgSignalInstance SignalInstance { get; }
        IBusCfgCommunicationTask CommunicationTask { get; }
    }

    /// <summary>Every element of the bus configuration.</summary>
    public interface IBusCfgElement : IAbstractBusEntity
    {
        IBusCfgElementData Data { get; }
    }

    public interface IBusCfgElementData
    {
        /// <summary>
        /// Program prints this Id for clusters, frames, ports and signal instances alike.
        /// </summary>
        IDataAccessor<string> Id { get; }
        IDataAccessor<string> FibexId { get; }
        IDataAccessor<string> ShortName { get; }
        IDataAccessor<string> EntityTypeName { get; }
        /// <summary>
        /// IsDeleted is a plain bool, so it always has a value, unlike the nullable flags of the
        /// other data interfaces.
        /// </summary>
        IDataAccessor<bool> IsDeleted { get; }
    }

    /// <summary>The elements of the bus configuration that have names and descriptions.</summary>
    public interface IBusCfgAbstractNamedElement : IAbstractBusEntity
    {
        IBusCfgAbstractNamedElementData Data { get; }
    }

    /// <summary>
    /// Adds the DescriptionDe, DescriptionEn, LongNameDe and LongNameEn texts to the Id-based data.
    /// Clusters, channels, ECUs, frames, LPDUs, signals and communication tasks use this interface
    /// or a descendant of it.
    /// </summary>
    public interface IBusCfgAbstractNamedElementData : IBusCfgElementData
    {
        IDataAccessor<string> DescriptionDe { get; }
        IDataAccessor<string> DescriptionEn { get; }
        IDataAccessor<string> LongNameDe { get; }
        IDataAccessor<string> LongNameEn { get; }
    }

    /// <summary>The root of the bus configuration.</summary>
    public interface IBusCfgRoot : IBusEntity
    {
        IBusCfgElementData Data { get; }
        IBusCfgRootRelations Relations { get; }
    }

    /// <summary>
    /// The root's only relation leads to the clusters.
    /// </summary>
    public interface IBusCfgRootRelations
    {
        IRelationAccessor IsParentOfBusCfgCluster { get; }
    }

    /// <summary>The settings of the project.</summary>
    public interface IBusCfgProjectSettings : IBusEntity
    {
        IBusCfgProjectSettingsData Data { get; }
    }

    public interface IBusCfgProjectSettingsData : IBusCfgElementData
    {
        /// <summary>
        /// The project's only own setting; as a bool? it can also be unset.
        /// </summary>
        IDataAccessor<bool?> ArePhysicalDataTypesDeduced { get; }
    }

    /// <summary>The configured cluster.</summary>
    public interface IBusCfgCluster : IBusEntity
    {
        IBusCfgClusterData Data { get; }
        IBusCfgClusterRelations Relations { get; }
    }

    /// <summary>
    /// Combines the named-element data with all of IFlexRayClusterData, so one cluster element
    /// carries both. XCPMasterNodeId is a string value, not a relation.
    /// </summary>
    public interface IBusCfgClusterData : IBusCfgAbstractNamedElementData, IFlexRayClusterData
    {
        IDataAccessor<string> XCPMasterNodeId { get; }
    }

    public interface IBusCfgClusterRelations
    {
        /// <summary>
        /// Together, the root-to-cluster, cluster-to-channel and channel-to-port relations form a
        /// chain from the root down to the ports.
        /// </summary>
        IRelationAccessor IsParentOfBusCfgChannel { get; }
    }

    /// <summary>The configured channels.</summary>
    public interface IBusCfgChannel : IBusEntity
    {
        IBusCfgChannelData Data { get; }
        IBusCfgChannelRelations Relations { get; }
    }

    public interface IBusCfgChannelData : IBusCfgAbstractNamedElementData
    {
        /// <summary>
        /// A single character, or null.
        /// </summary>
        IDataAccessor<char?> FlexRayChannelName { get; }
    }

    public interface IBusCfgChannelRelations
    {
        IRelationAccessor IsParentOfBusCfgAbstractPort { get; }
    }

    /// <summary>The node's own ECU.</summary>
    public interface IBusCfgECU : IBusEntity
    {
        /// <summary>
        /// ECUs and communication tasks have no data interface of their own and reuse the
        /// named-element data.
        /// </summary>
        IBusCfgAbstractNamedElementData Data { get; }
    }

    /// <summary>The ports of the node, each for one K-Matrix port.</summary>
    public interface IBusCfgAbstractPort : IAbstractBusEntity
    {
        IBusCfgAbstractPortData Data { get; }
        IBusCfgAbstractPortRelations Relations { get; }
    }

    /// <summary>
    /// Shared by both port kinds: IBusCfgInPort uses it as is, while IBusCfgOutPortData extends it.
    /// </summary>
    public interface IBusCfgAbstractPortData : IBusCfgElementData
    {
        IDataAccessor<string> ECUId { get; }
        IDataAccessor<string> ECUPortId { get; }
        IDataAccessor<bool?> IsSimulated { get; }
        IDataAccessor<bool?> SLBlockGeneration { get; }
        IDataAccessor<bool?> GenerateTRCPDUUpdateBitVariables { get; }
    }

    /// <summary>
    /// Relations shared by both port kinds; the Relations interface of each port kind adds one
    /// relation to its counterpart on the second channel.
    /// </summary>
    public interface IBusCfgAbstractPortRelations
    {
        IRelationAccessor IsChildOfBusCfgChannel { get; }
        IRelationAccessor IsChildOfBusCfgCommunicationTask { get; }
        IRelationAccessor IsParentOfBusCfgFrame { get; }
        IRelationAccessor IsParentOfBusCfgLPDU { get; }
        IRelationAccessor IsParentOfBusCfgSignalInstance { get; }
        /// <summary>
        /// The only relation here whose name points into the K-Matrix rather than to another
        /// bus-configuration type.
        /// </summary>
        IRelationAccessor IsParentOfKMatrixAbstractPort { get; }
    }

    /// <summary>The ports that the node sends with (simulation).</summary>
    public interface IBusCfgOutPort : IBusEntity
    {
        IBusCfgOutPortData Data { get; }
        IBusCfgOutPortRelations Relations { get; }
    }

    public interface IBusCfgOutPortData : IBusCfgAbstractPortData
    {
        IDataAccessor<bool?> IsUsedAsAliveCounter { get; }
        /// <summary>
        /// The three alive-counter values are typed object, so their type is fixed by what is
        /// stored, not by the accessor.
        /// </summary>
        IDataAccessor<object> AliveCounterStart { get; }
        IDataAccessor<object> AliveCounterStop { get; }
        IDataAccessor<object> AliveCounterIncrement { get; }
        IDataAccessor<bool?> GenerateTRCSignalAliveCounterVariables { get; }
        IDataAccessor<bool?> GenerateTRCSignalValidityVariables { get; }
    }

    public interface IBusCfgOutPortRelations : IBusCfgAbstractPortRelations
    {
        IRelationAccessor RelatedHILOutPortOnTheSecondChannel { get; }
    }

    /// <summary>The ports that the node receives with (monitoring).</summary>
    public interface IBusCfgInPort : IBusEntity
    {
        IBusCfgAbstractPortData Data { get; }
        IBusCfgInPortRelations Relations { get; }
    }

    public interface IBusCfgInPortRelations : IBusCfgAbstractPortRelations
    {
        IRelationAccessor RelatedHILInPortOnTheSecondChannel { get; }
    }

    /// <summary>The configured frames, each for one K-Matrix frame.</summary>
    public interface IBusCfgFrame : IBusEntity
    {
        IBusCfgFrameData Data { get; }
        IBusCfgFrameRelations Relations { get; }
    }

    public interface IBusCfgFrameData : IBusCfgAbstractNamedElementData
    {
        /// <summary>
        /// ECUFrameId is a string value that sits next to the ECUFrameRef relation; Program prints
        /// this string.
        /// </summary>
        IDataAccessor<string> ECUFrameId { get; }
        IDataAccessor<string> DefaultTransmissionModeTimingId { get; }
        IDataAccessor<bool?> IsSWDisableable { get; }
        IDataAccessor<bool?> IsHWDisableable { get; }
        IDataAccessor<bool?> IsTXPayloadLengthManipulable { get; }
        IDataAccessor<bool?> IsRXPayloadLengthManipulable { get; }
        /// <summary>
        /// A nullable enum, null when not set; LPDUs carry the same accessor.
        /// </summary>
        IDataAccessor<EFlexRayKeySlotType?> FlexRayKeyFrameType { get; }
        IDataAccessor<bool?> IgnoreUpdateBit { get; }
        IDataAccessor<bool?> InitSLModelStartHWEnable { get; }
        IDataAccessor<bool?> InitSLModelStartSWEnable { get; }
    }

    /// <summary>
    /// Besides the abstract-port relation, a frame has separate relations to out-ports and
    /// in-ports. Program lists a frame's ports through IsChildOfBusCfgAbstractPort and its signal
    /// instances through IsParentOfBusCfgSignalInstance.
    /// </summary>
    public interface IBusCfgFrameRelations
    {
        IRelationAccessor ECUFrameRef { get; }
        IRelationAccessor IsChildOfBusCfgAbstractPort { get; }
        IRelationAccessor IsChildOfBusCfgOutPort { get; }
        IRelationAccessor IsChildOfBusCfgInPort { get; }
        IRelationAccessor IsChildOfBusCfgLPDU { get; }
        IRelationAccessor IsParentOfBusCfgSignalInstance { get; }
        IRelationAccessor RelatedHILFrameOnTheSecondChannel { get; }
    }

    /// <summary>The configured LPDUs, each for one K-Matrix LPDU.</summary>
    public interface IBusCfgLPDU : IBusEntity
    {
        IBusCfgLPDUData Data { get; }
        IBusCfgLPDURelations Relations { get; }
    }

    public interface IBusCfgLPDUData : IBusCfgAbstractNamedElementData
    {
        IDataAccessor<string> ECULPDUId { get; }
        IDataAccessor<bool?> IsSWDisableable { get; }
        IDataAccessor<bool?> IsHWDisableable { get; }
        IDataAccessor<bool?> IsTXPayloadLengthManipulable { get; }
        IDataAccessor<bool?> IsRXPayloadLengthManipulable { get; }
        IDataAccessor<EFlexRayKeySlotType?> FlexRayKeyFrameType { get; }
        IDataAccessor<bool?> CommonTXBufferMode { get; }
    }

    public interface IBusCfgLPDURelations
    {
        IRelationAccessor ECULPDURef { get; }
        IRelationAccessor IsParentOfBusCfgFrame { get; }
        IRelationAccessor IsChildOfBusCfgAbstractPort { get; }
        IRelationAccessor IsChildOfBusCfgOutPort { get; }
        IRelationAccessor IsChildOfBusCfgInPort { get; }
        IRelationAccessor RelatedHILLPDUOnTheSecondChannel { get; }
    }

    /// <summary>The configured signals, each for one K-Matrix signal.</summary>
    public interface IBusCfgSignal : IBusEntity
    {
        IBusCfgSignalData Data { get; }
        IBusCfgSignalRelations Relations { get; }
    }

    public interface IBusCfgSignalData : IBusCfgAbstractNamedElementData
    {
        IDataAccessor<string> ECUSignalId { get; }
        /// <summary>
        /// The four initial and default values are typed object, and DefaultSLDataType is a
        /// nullable EDataTypeTypes.
        /// </summary>
        IDataAccessor<object> CodedInitialValue { get; }
        IDataAccessor<object> CodedDefaultValue { get; }
        IDataAccessor<object> PhysicalInitialValue { get; }
        IDataAccessor<object> PhysicalDefaultValue { get; }
        IDataAccessor<EDataTypeTypes?> DefaultSLDataType { get; }
        IDataAccessor<bool?> ValidityPort { get; }
    }

    public interface IBusCfgSignalRelations
    {
        IRelationAccessor ECUSignalRef { get; }
        IRelationAccessor IsParentOfBusCfgSignalInstance { get; }
        IRelationAccessor RelatedHILSignalOnTheSecondChannel { get; }
    }

    /// <summary>The configured signal instances, each for one K-Matrix signal instance.</summary>
    public interface IBusCfgSignalInstance : IBusEntity
    {
        IBusCfgSignalInstanceData Data { get; }
        IBusCfgSignalInstanceRelations Relations { get; }
    }

    public interface IBusCfgSignalInstanceData : IBusCfgElementData
    {
        IDataAccessor<string> ECUSignalInstanceId { get; }
    }

    /// <summary>
    /// A signal instance has an IsChildOf relation to its port (abstract, out or in), to its frame
    /// and to its signal.
    /// </summary>
    public interface IBusCfgSignalInstanceRelations
    {
        IRelationAccessor ECUSignalInstanceRef { get; }
        IRelationAccessor IsChildOfBusCfgAbstractPort { get; }
        IRelationAccessor IsChildOfBusCfgOutPort { get; }
        IRelationAccessor IsChildOfBusCfgInPort { get; }
        IRelationAccessor IsChildOfBusCfgFrame { get; }
        IRelationAccessor IsChildOfBusCfgSignal { get; }
        IRelationAccessor RelatedHILSignalInstanceOnTheSecondChannel { get; }
    }

    /// <summary>The communication tasks of the node.</summary>
    public interface IBusCfgCommunicationTask : IBusEntity
    {
        IBusCfgAbstractNamedElementData Data { get; }
        IBusCfgCommunicationTaskRelations Relations { get; }
    }

    /// <summary>
    /// Communication tasks are parents of LPDUs, frames and out-ports, and children of an
    /// application task.
    /// </summary>
    public interface IBusCfgCommunicationTaskRelations
    {
        IRelationAccessor IsParentOfBusCfgLPDU { get; }
        IRelationAccessor IsParentOfBusCfgFrame { get; }
        IRelationAccessor IsParentOfBusCfgOutPort { get; }
        IRelationAccessor IsChildOfBusCfgApplicationTask { get; }
    }
}
