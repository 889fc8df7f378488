using System;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Interfaces;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager
{
    /// <summary>
    /// Provides methods to access functionalities of the FlexRay Configuration Update Manager.
    /// </summary>
    public class FlexRayConfigurationUpdateManager : IFlexRayConfigurationUpdateManager
    {
        /// <summary>
        /// Contains the class that holds the logic to update the FlexRay configuration.
        /// </summary>
        private readonly BusConfigurationUpdater configurationUpdater;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexRayConfigurationUpdateManager"/> class.
        /// </summary>
        /// <param name="messageHandler">Instance of the <see cref="IMessageManagerMessageSaver"/>.</param>
        /// <param name="configurationManager"> The instance of the configuration manager.</param>
        public FlexRayConfigurationUpdateManager(IMessageManagerMessageSaver messageHandler, IFlexRayConfigurationManager configurationManager)
        {
            // Both constructors differ only in how the updater writes its messages.
            this.configurationUpdater = new BusConfigurationUpdater(messageHandler, configurationManager);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexRayConfigurationUpdateManager"/> class.
        /// </summary>
        /// <param name="sendMessage">A function to which messages are written.</param>
        /// <param name="configurationManager"> The instance of the configuration manager.</param>
        public FlexRayConfigurationUpdateManager(SendMessage sendMessage, IFlexRayConfigurationManager configurationManager)
        {
            this.configurationUpdater = new BusConfigurationUpdater(sendMessage, configurationManager);
        }

        /// <summary>
        /// Occurs when the FlexRay configuration has been updated.
        /// </summary>
        public event EventHandler FlexRayConfigurationUpdated;

        /// <summary>
        /// Updates the current FlexRay configuration from a given file.
        /// </summary>
        /// <param name="pathToComClusterFile">Path of the communication cluster file.</param>
        /// <returns>True, if the configuration is updated; otherwise false.</returns>
        public bool UpdateConfiguration(string pathToComClusterFile)
        {
            try
            {
                // Any exception from the update is caught below, logged to the console and turned
                // into a false result, so callers never see it thrown.
                this.configurationUpdater.UpdatedSPACENodeData(pathToComClusterFile);
                // The event is raised only after the update finished without throwing. An
                // exception from a subscriber is caught by the same handler, so the method then
                // returns false although the update already ran.
                this.OnFlexRayConfigurationUpdatedEvent();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception during update occured: " + e.Message);
            }

            // Reached only through the catch block.
            return false;
        }

        /// <summary>
        /// Triggers the <see cref="FlexRayConfigurationUpdated"/> event.
        /// </summary>
        private void OnFlexRayConfigurationUpdatedEvent()
        {
            // With no subscribers the event field is null, so nothing is raised.
            if (this.FlexRayConfigurationUpdated != null)
            {
                this.FlexRayConfigurationUpdated(this, new EventArgs());
            }
        }
    }
}
