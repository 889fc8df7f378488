namespace torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces
{
    /// <summary>
    /// Changes what the node simulates and monitors.
    /// </summary>
    public interface IdSPACENodeConfigurationSupporter
    {
        /// <summary>
        /// Deduces the coded minimum and maximum values of the signals.
        /// </summary>
        void DeduceCodedMinMaxValues();

        /// <summary>
        /// Removes a signal instance of a port from simulation.
        /// </summary>
        void RemoveSignalFromSimulation(string nodeId, string signalInstanceId, string ecuPortId);

        /// <summary>
        /// Removes a signal instance of a port from monitoring.
        /// </summary>
        void RemoveSignalFromMonitoring(string nodeId, string signalInstanceId, string ecuPortId);

        /// <summary>
        /// Removes a frame of a port from simulation.
        /// </summary>
        void RemoveFrameFromSimulation(string nodeId, string frameId, string ecuPortId);

        /// <summary>
        /// Removes a frame of a port from monitoring.
        /// </summary>
        void RemoveFrameFromMonitoring(string nodeId, string frameId, string ecuPortId);
    }
}
