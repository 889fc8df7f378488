/*
 * Declares the K-Matrix part of the FlexRay data model as interfaces only: one property per entity
 * type, each exposing a Data interface of attribute accessors and, for most types, a Relations
 * interface of relation accessors. EntityProxy implements these interfaces at run time from their
 * member names. An IDataAccessor property stands for the attribute of that name. An IsParentOfX or
 * IsChildOfX property stands for one side of the relation between the declaring type and X.
 * ECUNetworkFileReader fills a K-Matrix through these accessors.
 */
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel
{
    /// <summary>
    /// The entity types of a K-Matrix.
    /// </summary>
    public interface IKMatrixEntities
    {
        /// <summary>
        /// The reader uses Element.Data to set FibexId and ShortName on elements of every type it
        /// creates, since every data interface here derives from IKMatrixElementData.
        /// </summary>
        IKMatrixElement Element { get; }
        IKMatrixAbstractNamedElement AbstractNamedElement { get; }
        IKMatrixRoot Root { get; }
        IKMatrixCluster Cluster { get; }
        IKMatrixChannel Channel { get; }
        IKMatrixECU ECU { get; }
        IKMatrixAbstractPort AbstractPort { get; }
        IKMatrixOutPort OutPort { get; }
        IKMatrixInPort InPort { get; }
        IKMatrixFrame Frame { get; }
        IKMatrixLPDU LPDU { get; }
        IKMatrixSignal Signal { get; }
        IKMatrixSignalInstance SignalInstance { get; }
        IKMatrixCoding Coding { get; }
        IKMatrixTransmissionModeTiming TransmissionModeTiming { get; }
        IKMatrixTransmissionModeDeclaration TransmissionModeDeclaration { get; }
    }

    /// <summary>Every element of a K-Matrix.</summary>
    public interface IKMatrixElement : IAbstractBusEntity
    {
        IKMatrixElementData Data { get; }
    }

    public interface IKMatrixElementData
    {
        IDataAccessor<string> Id { get; }
        IDataAccessor<string> FibexId { get; }
        IDataAccessor<string> ShortName { get; }
        IDataAccessor<string> EntityTypeName { get; }
    }

    /// <summary>The elements of a K-Matrix that have names and descriptions.</summary>
    public interface IKMatrixAbstractNamedElement : IAbstractBusEntity
    {
        IKMatrixAbstractNamedElementData Data { get; }
    }

    /// <summary>
    /// Extends the element data, so every type whose Data is named also has Id, FibexId, ShortName
    /// and EntityTypeName.
    /// </summary>
    public interface IKMatrixAbstractNamedElementData : IKMatrixElementData
    {
        IDataAccessor<string> DescriptionDe { get; }
        IDataAccessor<string> DescriptionEn { get; }
        IDataAccessor<string> LongNameDe { get; }
        IDataAccessor<string> LongNameEn { get; }
    }

    /// <summary>The file that the K-Matrix was read from.</summary>
    public interface IKMatrixRoot : IBusEntity
    {
        IKMatrixRootData Data { get; }
    }

    public interface IKMatrixRootData : IKMatrixElementData
    {
        IDataAccessor<string> ECUNetworkFileFormat { get; }
        IDataAccessor<string> ECUNetworkFileVersion { get; }
    }

    /// <summary>The FlexRay cluster.</summary>
    public interface IKMatrixCluster : IBusEntity
    {
        IKMatrixClusterData Data { get; }
        IKMatrixClusterRelations Relations { get; }
    }

    /// <summary>
    /// Joins the named-element attributes with the FlexRay parameters of IFlexRayClusterData. The
    /// reader fills the latter from the cluster's child elements, one per attribute.
    /// </summary>
    public interface IKMatrixClusterData : IKMatrixAbstractNamedElementData, IFlexRayClusterData
    {
    }

    public interface IKMatrixClusterRelations
    {
        /// <summary>
        /// Resolves to the relation "KMatrixCluster-KMatrixChannel" seen from the parent side. Both
        /// types keep their own names as relation types because each one's base is
        /// AbstractNamedElement.
        /// </summary>
        IRelationAccessor IsParentOfKMatrixChannel { get; }
    }

    /// <summary>The channels of the cluster.</summary>
    public interface IKMatrixChannel : IBusEntity
    {
        IKMatrixChannelData Data { get; }
    }

    public interface IKMatrixChannelData : IKMatrixAbstractNamedElementData
    {
        /// <summary>
        /// The reader converts the text with Convert.ChangeType to char, which accepts only a
        /// one-character string.
        /// </summary>
        IDataAccessor<char?> FlexRayChannelName { get; }
    }

    /// <summary>The ECUs of the cluster.</summary>
    public interface IKMatrixECU : IBusEntity
    {
        /// <summary>
        /// An ECU has no data interface of its own; it carries only the named-element attributes.
        /// </summary>
        IKMatrixAbstractNamedElementData Data { get; }
        IKMatrixECURelations Relations { get; }
    }

    public interface IKMatrixECURelations
    {
        /// <summary>
        /// This accessor and the port's IsChildOfKMatrixECU are the two sides of
        /// "KMatrixECU-KMatrixAbstractPort".
        /// </summary>
        IRelationAccessor IsParentOfKMatrixAbstractPort { get; }
    }

    /// <summary>The connector ports of the ECUs.</summary>
    public interface IKMatrixAbstractPort : IAbstractBusEntity
    {
        IKMatrixElementData Data { get; }
        IKMatrixAbstractPortRelations Relations { get; }
    }

    public interface IKMatrixAbstractPortRelations
    {
        IRelationAccessor IsChildOfKMatrixChannel { get; }
        IRelationAccessor IsChildOfKMatrixECU { get; }
        IRelationAccessor IsParentOfKMatrixFrame { get; }
        IRelationAccessor IsParentOfKMatrixLPDU { get; }
        IRelationAccessor IsParentOfKMatrixSignalInstance { get; }
    }

    /// <summary>The ports that send.</summary>
    public interface IKMatrixOutPort : IBusEntity
    {
        IKMatrixElementData Data { get; }
        /// <summary>
        /// Out and in ports reuse the abstract port relations. EntityTypes.RelationType maps
        /// "KMatrixOutPort" and "KMatrixInPort" to "KMatrixAbstractPort", so relations added
        /// through either kind are the ones the AbstractPort accessors use.
        /// </summary>
        IKMatrixAbstractPortRelations Relations { get; }
    }

    /// <summary>The ports that receive.</summary>
    public interface IKMatrixInPort : IBusEntity
    {
        IKMatrixElementData Data { get; }
        IKMatrixAbstractPortRelations Relations { get; }
    }

    /// <summary>The scheduled frames: one per frame triggering.</summary>
    public interface IKMatrixFrame : IBusEntity
    {
        IKMatrixFrameData Data { get; }
        IKMatrixFrameRelations Relations { get; }
    }

    public interface IKMatrixFrameData : IKMatrixAbstractNamedElementData
    {
        /// <summary>
        /// SlotId, BaseCycle and CycleRepetition hold the absolutely scheduled timing that the
        /// reader also builds the frame id from. The reader makes one LPDU per cycle, starting at
        /// BaseCycle and stepping by CycleRepetition below 64.
        /// </summary>
        IDataAccessor<int?> SlotId { get; }
        IDataAccessor<int?> BaseCycle { get; }
        IDataAccessor<int?> CycleRepetition { get; }
        IDataAccessor<EFrameContentType?> FrameContentType { get; }
        IDataAccessor<EFrameTriggeringType?> FrameTriggeringType { get; }
        /// <summary>
        /// Read from the manufacturer extension of the same name. It defaults to CYCLIC when
        /// absent, like FrameTriggeringType.
        /// </summary>
        IDataAccessor<EFrameTriggeringType?> FrameTriggeringTypeCh2 { get; }
        IDataAccessor<EFlexRayKeySlotType?> FlexRayKeyFrameType { get; }
    }

    public interface IKMatrixFrameRelations
    {
        /// <summary>
        /// This accessor and the LPDU's IsParentOfKMatrixFrame both resolve to
        /// "KMatrixLPDU-KMatrixFrame", one from each side. The reader adds through the LPDU side
        /// and reads a frame's LPDUs back through this side.
        /// </summary>
        IRelationAccessor IsChildOfKMatrixLPDU { get; }
        IRelationAccessor IsChildOfKMatrixOutPort { get; }
        IRelationAccessor IsChildOfKMatrixInPort { get; }
        /// <summary>
        /// This accessor and the instance's IsChildOfKMatrixFrame are the sides of
        /// "KMatrixFrame-KMatrixSignalInstance". SignalInstance keeps its own name as relation type
        /// because its base is Element itself.
        /// </summary>
        IRelationAccessor IsParentOfKMatrixSignalInstance { get; }
    }

    /// <summary>The frames in the cycles they are sent in.</summary>
    public interface IKMatrixLPDU : IBusEntity
    {
        IKMatrixAbstractNamedElementData Data { get; }
        IKMatrixLPDURelations Relations { get; }
    }

    public interface IKMatrixLPDURelations
    {
        IRelationAccessor IsChildOfKMatrixOutPort { get; }
        IRelationAccessor IsChildOfKMatrixInPort { get; }
        IRelationAccessor IsParentOfKMatrixFrame { get; }
    }

    /// <summary>The signals.</summary>
    public interface IKMatrixSignal : IBusEntity
    {
        IKMatrixAbstractNamedElementData Data { get; }
        IKMatrixSignalRelations Relations { get; }
    }

    public interface IKMatrixSignalRelations
    {
        /// <summary>
        /// Resolves to "KMatrixSignal-KMatrixCoding". The reader links each signal to the coding
        /// its CODING-REF names.
        /// </summary>
        IRelationAccessor IsParentOfKMatrixCoding { get; }
        IRelationAccessor IsParentOfKMatrixSignalInstance { get; }
    }

    /// <summary>The signals as a frame carries them.</summary>
    public interface IKMatrixSignalInstance : IBusEntity
    {
        IKMatrixElementData Data { get; }
        IKMatrixSignalInstanceRelations Relations { get; }
    }

    public interface IKMatrixSignalInstanceRelations
    {
        IRelationAccessor IsChildOfKMatrixSignal { get; }
        IRelationAccessor IsChildOfKMatrixFrame { get; }
    }

    /// <summary>The codings of the signals.</summary>
    public interface IKMatrixCoding : IBusEntity
    {
        IKMatrixCodingData Data { get; }
    }

    public interface IKMatrixCodingData : IKMatrixAbstractNamedElementData
    {
        /// <summary>
        /// CodedDataType comes from the coding's BASE-DATA-TYPE. The two flags come from
        /// manufacturer extensions and default to false.
        /// </summary>
        IDataAccessor<EDataTypes?> CodedDataType { get; }
        IDataAccessor<bool?> InvalidValueCorrectness { get; }
        IDataAccessor<bool?> IsPhysicalDataTypeUsable { get; }
    }

    /// <summary>The transmission mode timings of the frames.</summary>
    public interface IKMatrixTransmissionModeTiming : IBusEntity
    {
        /// <summary>
        /// Timing and declaration carry only element data and no relations; the reader creates
        /// neither of them.
        /// </summary>
        IKMatrixElementData Data { get; }
    }

    /// <summary>The transmission mode declarations of the frames.</summary>
    public interface IKMatrixTransmissionModeDeclaration : IBusEntity
    {
        IKMatrixElementData Data { get; }
    }
}
