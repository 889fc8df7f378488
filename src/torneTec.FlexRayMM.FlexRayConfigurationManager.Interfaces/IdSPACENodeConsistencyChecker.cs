using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces
{
    /// <summary>
    /// Checks the node configuration.
    /// </summary>
    public interface IdSPACENodeConsistencyChecker
    {
        /// <summary>
        /// Checks the whole configuration.
        /// </summary>
        /// <returns>True, if the configuration is consistent.</returns>
        bool CheckConfigurationConsistency(bool reportInconsistencies);

        /// <summary>
        /// Checks whether a frame of a port can stay in a communication task.
        /// </summary>
        /// <returns>True, if the frame fits the task.</returns>
        bool IsFrameWithTaskCompatible(string frameId, string taskId, string portId, bool reportInconsistencies, IObjectBase kMatrixFrame, IKMatrixEntities kMatrixEntities);
    }
}
