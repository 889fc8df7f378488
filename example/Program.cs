/*
 * Loads the K-Matrix of the first file into one FlexRayConfigurationManager, hands every signal
 * instance below each K-Matrix out-port to AssignSignalToSimulation, and prints the clusters and
 * frames. That same manager is then given to a FlexRayConfigurationUpdateManager, with
 * PrintMessage as its message callback. The update from the second file therefore starts from the
 * state the first print showed, and the second print reads the same manager again. Exit code 1
 * means too few arguments and 0 a finished run.
 */
using System;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayConfigurationManager;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace Example
{
    /// <summary>
    /// Simulates every signal that the ECUs of a communication-matrix file send, then updates the configuration from a
    /// second file and prints the configuration before and after.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Both paths are needed before anything is loaded: args[0] is the original file and
            // args[1] the update.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example <original communication-matrix file> <updated communication-matrix file>");
                return 1;
            }

            FlexRayConfigurationManager configurationManager = new FlexRayConfigurationManager(args[0]);
            IKMatrixEntities kMatrix = configurationManager.GetKMatrixData().Entities;
            // The cast throws InvalidCastException if the returned supporter does not implement
            // the extended interface.
            IdSPACENodeConfigurationSupporterExtended supporter = (IdSPACENodeConfigurationSupporterExtended)configurationManager.GetdSPACENodeConfigurationSupporter();
            foreach (IObjectBase port in kMatrix.OutPort.TopNodes)
            {
                foreach (IObjectBase signalInstance in kMatrix.OutPort.Relations.IsParentOfKMatrixSignalInstance.Children(port))
                {
                    // Each call names the node "Node" and passes the Id of the signal instance,
                    // then the Id of the out-port it sits below.
                    supporter.AssignSignalToSimulation("Node", kMatrix.Element.Data.Id.GetValue(signalInstance), kMatrix.Element.Data.Id.GetValue(port));
                }
            }

            Console.WriteLine("Configuration before the update:");
            PrintConfiguration(configurationManager);

            FlexRayConfigurationUpdateManager updateManager = new FlexRayConfigurationUpdateManager(PrintMessage, configurationManager);
            // The handler is attached before UpdateConfiguration, so a raise during that call is
            // printed.
            updateManager.FlexRayConfigurationUpdated += (sender, e) => Console.WriteLine("FlexRayConfigurationUpdated fired");
            bool updated = updateManager.UpdateConfiguration(args[1]);
            Console.WriteLine("UpdateConfiguration returned " + updated);

            Console.WriteLine("Configuration after the update:");
            PrintConfiguration(configurationManager);
            return 0;
        }

        private static void PrintMessage(MessageIDList id, MessagePriority priority, object sender, params object[] parameters)
        {
            // For parameters { 3, "x" } this gives ": 3, x"; null or an empty array adds nothing
            // after the id.
            string values = parameters == null || parameters.Length == 0 ? string.Empty : ": " + string.Join(", ", parameters);
            Console.WriteLine("  message [" + priority + "] " + id + values);
        }

        private static void PrintConfiguration(IFlexRayConfigurationManager configurationManager)
        {
            IBusCfgEntities busCfg = configurationManager.GetBusCfgData().Entities;
            IDataAccessor<string> id = busCfg.Element.Data.Id;
            IKMatrixCluster cluster = configurationManager.GetKMatrixData().Entities.Cluster;
            foreach (IObjectBase clusterElement in cluster.TopNodes)
            {
                // A null GColdStartAttempts concatenates as an empty string and prints "(cold
                // start attempts )". The bus configuration's Id accessor is also used here on
                // K-Matrix clusters.
                Console.WriteLine("  cluster " + id.GetValue(clusterElement) + " (cold start attempts " + cluster.Data.GColdStartAttempts.GetValue(clusterElement) + ")");
            }

            foreach (IObjectBase frame in busCfg.Frame.TopNodes)
            {
                Console.WriteLine("  frame " + id.GetValue(frame) + " (ECUFrameId " + busCfg.Frame.Data.ECUFrameId.GetValue(frame) + ")");
                // Each linked element is mapped to its Id, so a frame with no links prints nothing
                // after the colon.
                Console.WriteLine("    ports: " + string.Join(", ", busCfg.Frame.Relations.IsChildOfBusCfgAbstractPort.Children(frame).Select(id.GetValue)));
                Console.WriteLine("    signal instances: " + string.Join(", ", busCfg.Frame.Relations.IsParentOfBusCfgSignalInstance.Children(frame).Select(id.GetValue)));
            }
        }
    }
}
