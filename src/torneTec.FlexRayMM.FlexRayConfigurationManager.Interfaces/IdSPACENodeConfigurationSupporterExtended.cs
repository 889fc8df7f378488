using System.Text;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces
{
    /// <summary>
    /// Changes the node configuration element by element.
    /// </summary>
    public interface IdSPACENodeConfigurationSupporterExtended : IdSPACENodeConfigurationSupporter
    {
        /// <summary>
        /// Gets or sets a value indicating whether the cluster has two channels.
        /// </summary>
        bool IsDualChannelCluster { get; set; }

        void RestoreReferencesBetweenDataStructures(bool restoreKMatrixReferences, bool restoreBusCfgReferences, bool restoreElementIds);

        void AssignSignalToSimulation(string nodeId, string kMatrixSignalInstanceId, string kMatrixPortId);

        void RemoveSignalFromSimulation(string nodeId, string signalInstanceId, string ecuPortId, bool removeFromTasks, bool removeEmptyElements);

        void RemoveSignalFromMonitoring(string nodeId, string signalInstanceId, string ecuPortId, bool removeFromTasks, bool removeEmptyElements);

        void AssignSignalToTask(string taskId, string signalInstanceId, string portId);

        void RemoveSignalFromTask(string taskId, string signalInstanceId, string portId);

        void AssignFrameToTask(string taskId, string frameId, string portId);

        void RefreshAllTasksWCETs(string taskId);

        void ConfigureFlexRayPDUType(IObjectBase kMatrixFrame, IObjectBase busCfgElement, IKMatrixEntities kMatrixEntities);

        void ConfigureFlexRayPDUType(IObjectBase kMatrixFrame, IObjectBase busCfgElement);

        void ConfigureLPDUCommonBufferMode(IObjectBase kMatrixLpdu, IObjectBase busCfgLpdu, IKMatrixEntities kMatrixEntities);

        void ConfigureAliveCounterProperty(string outPortId);

        void SetAliveCounterProperty(string outPortId);

        void SetIgnoreUpdateBitParameter(IObjectBase busCfgFrame, bool ignoreUpdateBit);

        void SetDefaultSwitchCode(IObjectBase busCfgFrame, IObjectBase kMatrixFrame, IKMatrixData kMatrixData);

        void SetInitialSignalParameters(IObjectBase kMatrixFrame, IObjectBase busCfgSignal, IObjectBase kMatrixSignal, IKMatrixEntities kMatrixEntities);

        void SetPayloadLengthManipulationProperty(string frameId, string portId);

        void SetRelatedLPDUOnTheSecondChannel(string kMatrixLpduId, StringBuilder messages, string channel, IObjectBase busCfgLpdu);

        void SetRelatedPortOnTheSecondChannel(IObjectBase busCfgPort, IObjectBase busCfgSignalInstance, IRelationAccessor relatedSignalInstances);

        void UpdateTransmissionMode(IObjectBase busCfgFrame);
    }
}
