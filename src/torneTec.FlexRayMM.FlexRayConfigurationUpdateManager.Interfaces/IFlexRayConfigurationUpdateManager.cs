using System;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Interfaces
{
    /// <summary>
    /// Updates the FlexRay configuration of the node from a communication-matrix file.
    /// </summary>
    public interface IFlexRayConfigurationUpdateManager
    {
        /// <summary>
        /// Occurs when the FlexRay configuration has been updated.
        /// </summary>
        event EventHandler FlexRayConfigurationUpdated;

        /// <summary>
        /// Updates the current FlexRay configuration from a given file.
        /// </summary>
        /// <param name="pathToComClusterFile">Path of the communication cluster file.</param>
        /// <returns>True, if the configuration is updated; otherwise false.</returns>
        bool UpdateConfiguration(string pathToComClusterFile);
    }
}
