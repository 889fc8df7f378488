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

        /// <summary>
        /// Links the bus configuration's elements anew to the K-Matrix elements that their ids name.
        /// </summary>
        void RestoreReferencesBetweenDataStructures(bool restoreKMatrixReferences, bool restoreBusCfgReferences, bool restoreElementIds);

        /// <summary>
        /// Simulates a K-Matrix signal instance that a K-Matrix out-port sends.
        /// </summary>
        void AssignSignalToSimulation(string nodeId, string kMatrixSignalInstanceId, string kMatrixPortId);

        /// <summary>
        /// Removes a signal instance of a port from simulation.
        /// </summary>
        void RemoveSignalFromSimulation(string nodeId, string signalInstanceId, string ecuPortId, bool removeFromTasks, bool removeEmptyElements);

        /// <summary>
        /// Removes a signal instance of a port from monitoring.
        /// </summary>
        void RemoveSignalFromMonitoring(string nodeId, string signalInstanceId, string ecuPortId, bool removeFromTasks, bool removeEmptyElements);

        /// <summary>
        /// Assigns a signal instance of a port to a communication task.
        /// </summary>
        void AssignSignalToTask(string taskId, string signalInstanceId, string portId);

        /// <summary>
        /// Removes a signal instance of a port from a communication task.
        /// </summary>
        void RemoveSignalFromTask(string taskId, string signalInstanceId, string portId);

        /// <summary>
        /// Assigns a frame of a port to a communication task.
        /// </summary>
        void AssignFrameToTask(string taskId, string frameId, string portId);

        /// <summary>
        /// Recomputes the worst-case execution times of the tasks.
        /// </summary>
        void RefreshAllTasksWCETs(string taskId);

        /// <summary>
        /// Sets the key-frame type of a frame or LPDU from its K-Matrix frame.
        /// </summary>
        void ConfigureFlexRayPDUType(IObjectBase kMatrixFrame, IObjectBase busCfgElement, IKMatrixEntities kMatrixEntities);

        /// <summary>
        /// Sets the key-frame type of a frame or LPDU from its K-Matrix frame.
        /// </summary>
        void ConfigureFlexRayPDUType(IObjectBase kMatrixFrame, IObjectBase busCfgElement);

        /// <summary>
        /// Configures the common transmit buffer mode of an LPDU.
        /// </summary>
        void ConfigureLPDUCommonBufferMode(IObjectBase kMatrixLpdu, IObjectBase busCfgLpdu, IKMatrixEntities kMatrixEntities);

        /// <summary>
        /// Configures whether an out-port can serve as alive counter.
        /// </summary>
        void ConfigureAliveCounterProperty(string outPortId);

        /// <summary>
        /// Applies the alive-counter setting of an out-port.
        /// </summary>
        void SetAliveCounterProperty(string outPortId);

        /// <summary>
        /// Sets whether a frame ignores its update bit.
        /// </summary>
        void SetIgnoreUpdateBitParameter(IObjectBase busCfgFrame, bool ignoreUpdateBit);

        /// <summary>
        /// Sets the default switch code of a frame.
        /// </summary>
        void SetDefaultSwitchCode(IObjectBase busCfgFrame, IObjectBase kMatrixFrame, IKMatrixData kMatrixData);

        /// <summary>
        /// Sets the initial parameters of a signal from its K-Matrix signal.
        /// </summary>
        void SetInitialSignalParameters(IObjectBase kMatrixFrame, IObjectBase busCfgSignal, IObjectBase kMatrixSignal, IKMatrixEntities kMatrixEntities);

        /// <summary>
        /// Sets whether the payload length of a frame of a port can be manipulated.
        /// </summary>
        void SetPayloadLengthManipulationProperty(string frameId, string portId);

        /// <summary>
        /// Links an LPDU with its counterpart on the other channel.
        /// </summary>
        void SetRelatedLPDUOnTheSecondChannel(string kMatrixLpduId, StringBuilder messages, string channel, IObjectBase busCfgLpdu);

        /// <summary>
        /// Links a port with the ports of the related signal instances on the other channel.
        /// </summary>
        void SetRelatedPortOnTheSecondChannel(IObjectBase busCfgPort, IObjectBase busCfgSignalInstance, IRelationAccessor relatedSignalInstances);

        /// <summary>
        /// Updates the transmission mode of a frame.
        /// </summary>
        void UpdateTransmissionMode(IObjectBase busCfgFrame);
    }
}
