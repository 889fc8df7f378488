using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces
{
    /// <summary>
    /// Holds the FlexRay configuration of the node: its communication matrix and its bus configuration.
    /// </summary>
    public interface IFlexRayConfigurationManager
    {
        /// <summary>
        /// Gets a value indicating whether communication-matrix files are validated against their schema.
        /// </summary>
        bool SchemaValidation { get; }

        /// <summary>
        /// Gets the communication matrix (K-Matrix) of the configuration.
        /// </summary>
        IKMatrixData GetKMatrixData();

        /// <summary>
        /// Gets the bus configuration of the node.
        /// </summary>
        IBusCfgData GetBusCfgData();

        /// <summary>
        /// Gets the supporter that changes the node configuration.
        /// </summary>
        IdSPACENodeConfigurationSupporter GetdSPACENodeConfigurationSupporter();

        /// <summary>
        /// Gets the checker of the node configuration.
        /// </summary>
        IdSPACENodeConsistencyChecker GetdSPACENodeConsistencyChecker();

        /// <summary>
        /// Gets the access to the configuration's parameters.
        /// </summary>
        IParameterAccess GetParameterAccess();
    }
}
