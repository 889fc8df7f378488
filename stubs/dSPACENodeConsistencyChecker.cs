// A plain stand-in for the configuration tool's configuration manager, which is not part of this library.
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager
{
    /// <summary>
    /// Checks the node configuration: the stand-in finds everything consistent.
    /// </summary>
    public class dSPACENodeConsistencyChecker : IdSPACENodeConsistencyChecker
    {
        /// <inheritdoc/>
        public bool CheckConfigurationConsistency(bool reportInconsistencies)
        {
            return true;
        }

        /// <inheritdoc/>
        public bool IsFrameWithTaskCompatible(string frameId, string taskId, string portId, bool reportInconsistencies, IObjectBase kMatrixFrame, IKMatrixEntities kMatrixEntities)
        {
            return true;
        }
    }
}
