/*
 * Repairs bus configuration ports after the matrix changes. TryToFindAppropriateEcuPort leaves a
 * port alone when its ECU port id still exists in the new matrix. Otherwise it gathers the old
 * port's channel names and looks up the port's signal instance, frame, LPDU and ECU in the new
 * matrix by id. It returns false at the first missing element, and when all are found it hands
 * them to SetNewECUPortIdIfPossible. FixTaskLPDUReferences links each LPDU of a port to each
 * communication task that owns the port.
 */
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter {
    internal partial class PortUpdateSupporter : AbstractUpdateSupporter {
        public PortUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject) : base(updateSupporterParameterObject)
        {
        }

        /// <summary>
        /// True means the port is still valid or was given a new id; false means no match was found
        /// in the new matrix.
        /// </summary>
        internal bool TryToFindAppropriateEcuPort(IObjectBase hilPort)
        {
            var busCfgAbstractPort = busCfgEntities.AbstractPort;
            var frame = busCfgEntities.Frame;
            var lpdu = busCfgEntities.LPDU;

            var portId = busCfgAbstractPort.Data.ECUPortId.GetValue(hilPort);
            var ecuId = busCfgAbstractPort.Data.ECUId.GetValue(hilPort);

            // port in the new K-Matrix does not exist
            if (!kMatrixEntitiesNew.AbstractPort.ContainsEntity(portId))
            {
                IObjectBase oldKMatrixPort = kMatrixEntitiesOld.AbstractPort.GetEntity(portId);
                // Channel names come from the old matrix because the new one has no port with this
                // id. Select is lazy, so the names are read only when the callee enumerates them.
                var channels = kMatrixEntitiesOld.AbstractPort.Relations.IsChildOfKMatrixChannel.Children(oldKMatrixPort).Select(el => kMatrixEntitiesOld.Channel.Data.FlexRayChannelName.GetValue(el).ToString());

                // search for the port which is assigned to the signal (important for "parallel" ECU-ports, f.e. for ARINC systems)
                IObjectBase kMatrixSignalInstance = null;
                // The signal instance is optional: a port without one passes null on, but a port
                // whose first signal instance is missing from the new matrix fails.
                if (busCfgAbstractPort.Relations.IsParentOfBusCfgSignalInstance.Children(hilPort).Any())
                {
                    var hilSignalInstance = busCfgAbstractPort.Relations.IsParentOfBusCfgSignalInstance.Children(hilPort).First();
                    var signalInstanceId = busCfgEntities.SignalInstance.Data.ECUSignalInstanceId.GetValue(hilSignalInstance);

                    // new K-Matrix does not contain this element anymore
                    kMatrixSignalInstance = kMatrixEntitiesNew.SignalInstance.TryToGetEntity(signalInstanceId);
                    if (kMatrixSignalInstance == null) return false;
                }

                // First() expects the port to have a parent frame, and later a parent LPDU; it
                // throws if either is missing.
                var hilFrame = busCfgAbstractPort.Relations.IsParentOfBusCfgFrame.Children(hilPort).First();
                var hilFrameId = frame.Data.ECUFrameId.GetValue(hilFrame);

                var kMatrixFrame = kMatrixEntitiesNew.Frame.TryToGetEntity(hilFrameId);
                if (kMatrixFrame == null)
                {
                    return false;
                }

                var hilLpdu = busCfgAbstractPort.Relations.IsParentOfBusCfgLPDU.Children(hilPort).First();
                var hilLpduId = lpdu.Data.ECULPDUId.GetValue(hilLpdu);

                var kMatrixLpdu = kMatrixEntitiesNew.LPDU.TryToGetEntity(hilLpduId);
                if (kMatrixLpdu == null)
                {
                    return false;
                }
                // The ECU is looked up by the id stored on the port itself, not through the frame
                // or LPDU.
                var ecu = kMatrixEntitiesNew.ECU.TryToGetEntity(ecuId);
                if (ecu == null) return false;

                return SetNewECUPortIdIfPossible(hilPort, kMatrixSignalInstance, kMatrixFrame, kMatrixLpdu, ecu, channels);
            }

            return true;
        }

        /// <summary>
        ///     Fix invalid port references within task-LPDU references
        /// </summary>
        internal void FixTaskLPDUReferences(IObjectBase port)
        {
            var communicationTask = busCfgEntities.CommunicationTask;
            var abstractPort = busCfgEntities.AbstractPort;

            // Every task is paired with every LPDU of the port, so 2 tasks and 3 LPDUs give 6 Add
            // calls.
            foreach (var task in abstractPort.Relations.IsChildOfBusCfgCommunicationTask.Children(port))
            {
                foreach (var cfgLpdu in abstractPort.Relations.IsParentOfBusCfgLPDU.Children(port))
                {
                    communicationTask.Relations.IsParentOfBusCfgLPDU.Add(cfgLpdu, task);
                }
            }
        }
        private delegate void RemoveHILElementMethod(string nodeId, string elementId, string portId);
    }
}
