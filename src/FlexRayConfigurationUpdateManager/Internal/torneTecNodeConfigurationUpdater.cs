/*
 * Brings the HIL node configuration in line with a newly imported cluster file. The public update
 * method snapshots the node data, imports the file into a fresh ECU network structure and runs
 * PerformConfigurationDataUpdate. That step relinks HIL frames, signal instances, signals, LPDUs
 * and ports to elements of the new file by FIBEX id and channel, and queues ports it cannot
 * resolve for RemoveInvalidPorts, which empties the queue so the same list can be refilled. On
 * success the node data is cleaned up, the old ECU network data is overwritten with the new one,
 * and channel pairings, task links, simulation selections and dependent parameter states are
 * rebuilt; on an exception the snapshot is copied back. Fields set in PerformPreUpdateActions and
 * during the data update, such as the channel mode and the pending simulation signals, are read by
 * later steps, so the helpers rely on the order the update method calls them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal
{
    /// <summary>
    /// Updates the FlexRay cluster configuration of the torneTec ECU node.
    /// </summary>
    internal class torneTecNodeConfigurationUpdater
    {
        /// <summary>
        /// Notification callback, taken from the message handler or passed in directly; every step
        /// reports rejected, removed or relinked elements through it, and it is also handed to the
        /// importer and to the new data structure.
        /// </summary>
        private readonly SendMessage m_SendMessage;
        /// <summary>
        /// Source of the node data, the current ECU network data, the supporters and the
        /// consistency checker; set once in Initialize and used by every step.
        /// </summary>
        private IFlexRayConfigurationManager m_configurationManager;
        /// <summary>
        /// Fresh ECU network structure that the importer fills from the update file; every question
        /// about where an element lives after the update is answered by lookups in this structure.
        /// </summary>
        private IDataStructureSuperUser m_newECUNetworkData;
        /// <summary>
        /// ECU network data currently held by the configuration manager, the state before the
        /// update. On success UpdateDataStructures clears it and copies the new structure into it,
        /// so after that point it no longer describes the old file.
        /// </summary>
        private IDataStructureSuperUser m_oldECUNetworkData;
        /// <summary>
        /// Node configuration that is changed in place; the update method keeps a deep copy of it
        /// so the content can be restored after an exception.
        /// </summary>
        private IDataStructureSuperUser m_torneTecNodeData;
        /// <summary>
        /// Maps the id of a signal instance that is new in a frame to the ECU port ids through
        /// which it should be simulated; filled during the frame pass and consumed and cleared by
        /// SelectPendingElementsForSimulation.
        /// </summary>
        private IDictionary<string, ICollection<string>> m_SignalInstancesToBeSimulated;
        /// <summary>
        /// Channel mode read from the supporter at the start of the data update; it decides whether
        /// HIL ids carry a channel letter suffix and whether channel checks are made in
        /// CorrectECUElementReference and RestoreRelatedElementReferences.
        /// </summary>
        private bool m_dualChannel;
        /// <summary>
        /// Per file format, groups of file versions that may replace each other; built once by
        /// GetCompatibleUpdateClasses and read by FileVersionsAreCompliant.
        /// </summary>
        private IDictionary<string, ICollection<ICollection<string>>> m_compatibleClasses;
        /// <summary>
        /// Importer created anew for each update and bound to m_newECUNetworkData.
        /// </summary>
        private IECUNetworkFileReader m_KMatrixFileImporter;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexRayMM.FlexRayConfigurationUpdateManager.Internal.torneTecNodeConfigurationUpdater"/> class.
        /// </summary>
        /// <param name="messageHandler">The message handler to use for notifications.</param>
        /// <param name="cfgManager">The configuration manager controlling the torneTec ECU node.</param>
        public torneTecNodeConfigurationUpdater(IMessageManagerMessageSaver messageHandler, IFlexRayConfigurationManager cfgManager)
        {
            // Only the handler's SendMessage delegate is stored, so both constructors end up with
            // the same state.
            this.m_SendMessage = messageHandler.SendMessage;
            this.Initialize(cfgManager);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexRayMM.FlexRayConfigurationUpdateManager.Internal.torneTecNodeConfigurationUpdater"/> class.
        /// </summary>
        /// <param name="sendMessage">The delegate to use to send messages.</param>
        /// <param name="cfgManager">The configuration manager controlling the torneTec ECU node.</param>
        internal torneTecNodeConfigurationUpdater(SendMessage sendMessage, IFlexRayConfigurationManager cfgManager)
        {
            this.m_SendMessage = sendMessage;
            this.Initialize(cfgManager);
        }

        /// <summary>
        /// Matches the signature of the supporter's frame and signal removal methods for simulation
        /// and monitoring, so RemoveInvalidPorts can bind one pair per port and call them the same
        /// way.
        /// </summary>
        private delegate void RemoveHILElementMethod(string nodeId, string elementId, string portId);

        /// <summary>
        /// Fetches the supporter from the configuration manager on every access; the as cast yields
        /// null if the supporter does not implement the extended interface.
        /// </summary>
        private IdSPACENodeConfigurationSupporterExtended CfgSupporterExtended
        {
            get
            {
                return m_configurationManager.GetdSPACENodeConfigurationSupporter() as IdSPACENodeConfigurationSupporterExtended;
            }
        }

        /// <summary>
        /// Updates the configuration data of the torneTec ECU node with the cluster configuration data contained in a specified file.
        /// </summary>
        /// <param name="updateFileName">The path to the cluster configuration file whose configuration should be used to update the torneTec ECU node.</param>
        public void UpdatedSPACENodeData(string updateFileName)
        {
            // send notification for process start
            this.m_SendMessage(MessageIDList.ID_1600, MessagePriority.MediumPriority, this, null);
            // perform pre-update action
            this.PerformPreUpdateActions();
            // The import must come after PerformPreUpdateActions, which creates the importer and
            // its target structure. Exceptions from the import or from the snapshot below occur
            // before the try block and are not caught by it.
            m_KMatrixFileImporter.ImportECUNetwork(updateFileName, false);
            // Snapshot of the node data taken before any change; the catch block copies it back
            // into the live structure after clearing it.
            IDataStructureSuperUser torneTecNodePreUpdateData = DeepCopyDataStructure(m_torneTecNodeData);
            // Set only after all in-place steps succeed; it gates the follow-up repairs and the
            // completion message in the finally block.
            bool torneTecNodeUpdateSuccessful = false;
            try
            {
                // A false result means the version or cluster checks rejected the file before
                // anything was changed, so nothing is rolled back and the follow-up steps are
                // skipped.
                if (this.PerformConfigurationDataUpdate(m_torneTecNodeData, m_oldECUNetworkData, m_newECUNetworkData))
                {
                    // The order matters: RemoveNotTriggeredElements looks up ids in the new data,
                    // and PerformConfigurationCleanup compares the channel counts of old and new
                    // data, which can only differ until UpdateDataStructures copies the new data
                    // over the old.
                    this.RemoveNotTriggeredElements();
                    this.PerformConfigurationCleanup();
                    this.UpdateDataStructures();
                    torneTecNodeUpdateSuccessful = true;
                    ((IChangableProjectComponent)m_configurationManager).IsChanged = true;
                }
            }
            catch (Exception)
            {
                // Any exception from the update steps is reported with these two messages and is
                // not rethrown after the rollback below.
                this.m_SendMessage(MessageIDList.ID_1602, MessagePriority.HighestPriority, this, null);
                this.m_SendMessage(MessageIDList.ID_1603, MessagePriority.MediumPriority, this, null);
                // The live structure is emptied and refilled from the snapshot rather than
                // replaced, so the object handed out by the configuration manager remains the one
                // that holds the node data.
                this.m_torneTecNodeData.Clear();
                torneTecNodePreUpdateData.CopyTo(m_torneTecNodeData);
            }
            finally
            {
                // Runs on every path, whether the update succeeded, was rejected or was rolled
                // back.
                this.CfgSupporterExtended.RestoreReferencesBetweenDataStructures(false, true);
                if (torneTecNodeUpdateSuccessful)
                {
                    // Follow-up repairs after success. SelectPendingElementsForSimulation consumes
                    // the instances recorded in the frame pass, and
                    // RestoreRelatedElementReferences rebuilds channel pairings; it throws when
                    // more than two HIL elements reference one ECU element, and because it runs
                    // inside finally that exception leaves this method and skips the remaining
                    // calls.
                    this.FixTaskLPDUReferences();
                    this.SelectPendingElementsForSimulation();
                    this.AddMissingSignalsToTasks();
                    this.RestoreRelatedElementReferences();
                    this.ReconfigureElementProperties();
                    this.CfgSupporterExtended.RefreshAllTasksWCETs(null);
                }

                // Min/max deduction and the consistency check run on every path, including
                // rejection and rollback.
                this.m_configurationManager.GetdSPACENodeConfigurationSupporter().DeduceCodedMinMaxValues();
                this.m_configurationManager.GetdSPACENodeConsistencyChecker().CheckConfigurationConsistency(true);
                // The completion message is sent only after success; a rejected file has already
                // been reported inside the data update.
                if (torneTecNodeUpdateSuccessful)
                {
                    this.m_SendMessage(MessageIDList.ID_1601, MessagePriority.MediumPriority, this, null);
                }
            }
        }

        private void Initialize(IFlexRayConfigurationManager cfgManager)
        {
            this.m_configurationManager = cfgManager;
            // The version compatibility table is built here once per instance and read on each
            // update.
            this.m_compatibleClasses = GetCompatibleUpdateClasses();
        }

        /// <summary>
        /// Performs preliminary actions necessary for the update of the torneTec ECU node.
        /// </summary>
        private void PerformPreUpdateActions()
        {
            // Replaced on each update so entries from an earlier run cannot carry over;
            // SelectPendingElementsForSimulation also clears it when it is done.
            m_SignalInstancesToBeSimulated = new Dictionary<string, ICollection<string>>();
            // Both structures are read from the configuration manager on each update, so the
            // updater works on the manager's current objects.
            this.m_oldECUNetworkData = (IDataStructureSuperUser)this.m_configurationManager.GetECUNetworkData();
            this.m_torneTecNodeData = (IDataStructureSuperUser)this.m_configurationManager.GetdSPACENodeData();
            // A new importer per update, reporting through the same message delegate.
            this.m_KMatrixFileImporter = new ECUNetworkFileReader(this.m_SendMessage);
            // The file is imported into a separate structure so old and new cluster data can be
            // compared element by element before anything is overwritten.
            this.m_newECUNetworkData = new FlexRayMM.FlexRayDataModel.DataStructure(EDataStructureType.ECUNetworkData, m_SendMessage);
            // The importer writes into m_newECUNetworkData, which the update method reads after
            // the import; schema validation follows the configuration manager's setting.
            m_KMatrixFileImporter.SetDataStructuresReference(m_newECUNetworkData);
            m_KMatrixFileImporter.KMatrixFileValidationEnable = m_configurationManager.SchemaValidation;
        }

        /// <summary>
        /// Performs the actual configuration update of the torneTec ECU node.
        /// </summary>
        /// <param name="torneTecNodeData">The data structure representing the configuration of the torneTec ECU node to be updated.</param>
        /// <param name="oldECUNetworkData">The data structure representing the cluster configuration before the update.</param>
        /// <param name="newECUNetworkData">The data structure representing the cluster configuration of the update.</param>
        /// <returns><see langword="true"/> if the update was successful, <see langword="false"/> if the update is cancelled.</returns>
        private bool PerformConfigurationDataUpdate(IDataStructureSuperUser torneTecNodeData, IDataStructureSuperUser oldECUNetworkData, IDataStructureSuperUser newECUNetworkData)
        {
            // nothing to update if the torneTec ECU node is not configured yet
            IElementSuperUser torneTecNodeRootElement = torneTecNodeData.GetRootElement();
            // An unconfigured node has no cluster element; returning true lets the caller run its
            // cleanup steps on the empty configuration.
            if (torneTecNodeRootElement.GetChildren(EElementType.Cluster).Count == 0)
            {
                return true;
            }

            // Only the first cluster element of each structure is considered.
            IElementSuperUser torneTecNode = torneTecNodeData.GetElements(EElementType.Cluster)[0];
            IElementSuperUser oldECUNetwork = oldECUNetworkData.GetElements(EElementType.Cluster)[0];
            IElementSuperUser newECUNetwork = newECUNetworkData.GetElements(EElementType.Cluster)[0];
            // store if cluster is dual or single channel
            m_dualChannel = this.CfgSupporterExtended.IsDualChannelCluster;

            // The version check comes first; on failure the method returns before the node data is
            // touched, so the caller has nothing to roll back.
            if (!FileVersionsAreCompliant())
            {
                // message was generated in method internally
                m_SendMessage(MessageIDList.ID_1606, MessagePriority.HighestPriority, this, null);
                return false;
            }

            // Cluster timing parameters must match exactly, see ClustersAreCompliant; both
            // rejections end with the same message, the cluster case sends one extra message
            // before it.
            if (!ClustersAreCompliant(oldECUNetwork, newECUNetwork))
            {
                m_SendMessage(MessageIDList.ID_1605, MessagePriority.HighestPriority, this, null);
                m_SendMessage(MessageIDList.ID_1606, MessagePriority.HighestPriority, this, null);
                return false;
            }

            // copy cluster parameter values (except the ones that should be ignored)
            CopyParameterValues(newECUNetwork, torneTecNode, "XCPMasterNodeId");
            // Id of the node's first ECU element, passed to the supporter's signal removal calls
            // below.
            string nodeId = torneTecNodeData.GetElements(EElementType.ECU)[0].Id;
            torneTecNode.GetParameter("FibexId").Value = newECUNetwork.GetParameter("FibexId").Value;

            // update FlexRay channels (if appropriate)
            foreach (IElementSuperUser torneTecChannel in torneTecNode.GetChildren(EElementType.FlexRayChannel))
            {
                // Channels are matched by their one-letter FlexRayChannelName, not by id; node
                // channels without a match keep their ids and are handled by the next loop.
                foreach (IElementSuperUser recentChannel in newECUNetwork.GetChildren(EElementType.FlexRayChannel))
                {
                    if ((char)torneTecChannel.GetParameter("FlexRayChannelName").Value == (char)recentChannel.GetParameter("FlexRayChannelName").Value)
                    {
                        // The node channel takes over the new channel's FIBEX id and, through
                        // ChangeElementId, its element id, so channel ids agree between node and
                        // new file from here on.
                        torneTecChannel.GetParameter("FibexId").Value = recentChannel.GetParameter("FibexId").Value;
                        torneTecNodeData.ChangeElementId(torneTecChannel.Id, recentChannel.Id);
                        break;
                    }
                }
            }

            // remove all invalid channels from hil config
            List<IElementSuperUser> invalidHILPorts = new List<IElementSuperUser>();
            // A node channel whose name no longer exists in the new file makes all of its HIL out
            // and in ports invalid; the Contains checks keep each port once in the queue.
            foreach (IElementSuperUser torneTecChannel in torneTecNodeData.GetElements(EElementType.FlexRayChannel))
            {
                bool channelFound = false;
                foreach (IElementSuperUser recentChannel in newECUNetworkData.GetElements(EElementType.FlexRayChannel))
                {
                    if ((char)torneTecChannel.GetParameter("FlexRayChannelName").Value == (char)recentChannel.GetParameter("FlexRayChannelName").Value)
                    {
                        channelFound = true;
                        break;
                    }
                }
                if (!channelFound)
                {
                    m_SendMessage(MessageIDList.ID_1610, MessagePriority.LowPriority, this, torneTecChannel.Id);
                    foreach (IElement outPort in torneTecChannel.GetChildren(EElementType.HILOutPort))
                    {
                        IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                        if (!invalidHILPorts.Contains(hilOutPort))
                        {
                            invalidHILPorts.Add(hilOutPort);
                        }
                    }

                    foreach (IElement inPort in torneTecChannel.GetChildren(EElementType.HILInPort))
                    {
                        IElementSuperUser hilInPort = (IElementSuperUser)inPort;
                        if (!invalidHILPorts.Contains(hilInPort))
                        {
                            invalidHILPorts.Add(hilInPort);
                        }
                    }
                }
            }

            // delete all HIL ports that refer to nonexistent ECUs or ECU ports
            ICollection<string> notifiedNodes = new List<string>();
            // Separate notification lists per port direction plus one for whole ECUs, so each ECU
            // is reported once per cause; a port-level message is suppressed when the whole ECU
            // was already reported as removed.
            ICollection<string> notifiedOutPortNodes = new List<string>();
            ICollection<string> notifiedInPortNodes = new List<string>();
            // Ports already queued are skipped. A missing ECU invalidates the port; a missing ECU
            // port is first remapped by TryRestoreECUPortId and the port is queued only when no
            // unique match is found.
            foreach (IElementSuperUser HILOutPort in torneTecNodeData.GetElements(EElementType.HILOutPort))
            {
                if (!invalidHILPorts.Contains(HILOutPort))
                {
                    // get reference to ECU node and the ECU port
                    string ecuId = (string)HILOutPort.GetParameter("ECUId").Value;
                    if (!newECUNetworkData.ContainsElement(ecuId))
                    {
                        // node not available any more => all ports happenning to be on this node are invalid
                        invalidHILPorts.Add(HILOutPort);
                        // The null check keeps a missing ECUId out of the name lookup and out of
                        // the notified list.
                        if (ecuId != null && !notifiedNodes.Contains(ecuId))
                        {
                            // The ECU name must be read from the old data because the ECU is
                            // absent from the new one.
                            string ecuName = (string)oldECUNetworkData.GetElement(ecuId).GetParameter("ShortName").Value;
                            m_SendMessage(MessageIDList.ID_1611, MessagePriority.LowPriority, this, ecuName);
                            notifiedNodes.Add(ecuId);
                        }
                    }
                    else if (!newECUNetworkData.ContainsElement((string)HILOutPort.GetParameter("ECUPortId").Value))
                    {
                        // try to find new port id
                        string portId = TryRestoreECUPortId((string)HILOutPort.GetParameter("ECUPortId").Value);
                        // A null result means zero or several candidate ports in the new file;
                        // only a unique candidate is adopted, by rewriting the ECUPortId
                        // parameter.
                        if (portId == null)
                        {
                            // invalid port
                            invalidHILPorts.Add(HILOutPort);
                            // No port-level message when the whole ECU was already reported, and
                            // at most one message per ECU for out ports.
                            if (!notifiedOutPortNodes.Contains(ecuId) && !notifiedNodes.Contains(ecuId))
                            {
                                string ecuName = (string)oldECUNetworkData.GetElement(ecuId).GetParameter("ShortName").Value;
                                m_SendMessage(MessageIDList.ID_1615, MessagePriority.LowPriority, this, ecuName);
                                notifiedOutPortNodes.Add(ecuId);
                            }
                        }
                        else
                        {
                            // update reference to (new) port
                            HILOutPort.GetParameter("ECUPortId").Value = portId;
                        }
                    }
                }
            }

            // Same checks for in ports; notifiedNodes is shared with the out-port loop, so an ECU
            // already reported there is not reported again here.
            foreach (IElementSuperUser HILInPort in torneTecNodeData.GetElements(EElementType.HILInPort))
            {
                if (!invalidHILPorts.Contains(HILInPort))
                {
                    // get reference to ECU node and the ECU port
                    string ecuId = (string)HILInPort.GetParameter("ECUId").Value;
                    if (!newECUNetworkData.ContainsElement((string)HILInPort.GetParameter("ECUId").Value))
                    {
                        // node not available any more => all ports happenning to be on this node are invalid
                        invalidHILPorts.Add(HILInPort);
                        if (ecuId != null && !notifiedNodes.Contains(ecuId))
                        {
                            string ecuName = (string)oldECUNetworkData.GetElement(ecuId).GetParameter("ShortName").Value;
                            m_SendMessage(MessageIDList.ID_1611, MessagePriority.LowPriority, this, ecuName);
                            notifiedNodes.Add(ecuId);
                        }
                    }
                    else if (!newECUNetworkData.ContainsElement((string)HILInPort.GetParameter("ECUPortId").Value))
                    {
                        // try to find new port id
                        string portId = TryRestoreECUPortId((string)HILInPort.GetParameter("ECUPortId").Value);
                        if (portId == null)
                        {
                            // invalid port
                            invalidHILPorts.Add(HILInPort);
                            if (!notifiedInPortNodes.Contains(ecuId) && !notifiedNodes.Contains(ecuId))
                            {
                                string ecuName = (string)oldECUNetworkData.GetElement(ecuId).GetParameter("ShortName").Value;
                                m_SendMessage(MessageIDList.ID_1616, MessagePriority.LowPriority, this, ecuName);
                                notifiedInPortNodes.Add(ecuId);
                            }
                        }
                        else
                        {
                            // update reference to (new) port
                            HILInPort.GetParameter("ECUPortId").Value = portId;
                        }
                    }
                }
            }

            // remove all invalid ports from data structure
            RemoveInvalidPorts(invalidHILPorts);

            // map the frames of the old and the new cluster configuration and the HIL frames to their FIBEX ids
            IList<IElementSuperUser> oldFrameList = oldECUNetworkData.GetElements(EElementType.ECUFrame);
            // The relinking below has to cope with several frames sharing one FIBEX id, so each
            // map keeps a list of frames per id and Contains keeps every frame once in its list.
            IDictionary<string, IList<IElementSuperUser>> oldFramesMap = new Dictionary<string, IList<IElementSuperUser>>(oldFrameList.Count);
            foreach (IElementSuperUser oldFrame in oldFrameList)
            {
                string id = (string)oldFrame.GetParameter("FibexId").Value;
                if (!oldFramesMap.ContainsKey(id))
                {
                    oldFramesMap.Add(id, new List<IElementSuperUser>());
                }

                if (!oldFramesMap[id].Contains(oldFrame))
                {
                    oldFramesMap[id].Add(oldFrame);
                }
            }

            IList<IElementSuperUser> newFrameList = newECUNetworkData.GetElements(EElementType.ECUFrame);
            IDictionary<string, IList<IElementSuperUser>> newFramesMap = new Dictionary<string, IList<IElementSuperUser>>(newFrameList.Count);
            foreach (IElementSuperUser newFrame in newFrameList)
            {
                string id = (string)newFrame.GetParameter("FibexId").Value;
                if (!newFramesMap.ContainsKey(id))
                {
                    newFramesMap.Add(id, new List<IElementSuperUser>());
                }

                if (!newFramesMap[id].Contains(newFrame))
                {
                    newFramesMap[id].Add(newFrame);
                }
            }

            // HIL frames are keyed by the FIBEX id read through ECUFrameRef, so HILFramesMap[id]
            // lists every HIL frame that competes for the new frames with that id.
            IList<IElementSuperUser> HILFrameList = torneTecNodeData.GetElements(EElementType.HILFrame);
            IDictionary<string, IList<IElementSuperUser>> HILFramesMap = new Dictionary<string, IList<IElementSuperUser>>(HILFrameList.Count);
            foreach (IElementSuperUser HILFrameEntry in HILFrameList)
            {
                string id = (string)((IElementSuperUser)HILFrameEntry.GetParameter("ECUFrameRef").Value).GetParameter("FibexId").Value;
                if (!HILFramesMap.ContainsKey(id))
                {
                    HILFramesMap.Add(id, new List<IElementSuperUser>());
                }

                if (!HILFramesMap[id].Contains(HILFrameEntry))
                {
                    HILFramesMap[id].Add(HILFrameEntry);
                }
            }

            // update all HIL frames
            ICollection<string> notifiedRemovedFrames = new List<string>();
            ICollection<string> notifiedRelinkedFrames = new List<string>();
            ICollection<string> notifiedUnlinkedFrames = new List<string>();
            ICollection<string> notifiedRemovedSignals = new List<string>();
            // Iterates over a copy of the element list, since the loop renames elements through
            // ChangeElementId.
            IList<IElementSuperUser> HILFrames = new List<IElementSuperUser>(torneTecNodeData.GetElements(EElementType.HILFrame));
            foreach (IElementSuperUser HILFrame in HILFrames)
            {
                // The frame name is both message text and dedupe key, so HIL frames with the same
                // name on two channels are reported once per kind of message.
                string frameName = (string)HILFrame.GetParameter("ShortName").Value;
                // search ECU frame with same FIBEX id in new cluster file
                string fibexId = (string)((IElementSuperUser)HILFrame.GetParameter("ECUFrameRef").Value).GetParameter("FibexId").Value;
                // A FIBEX id missing from the new file means the frame is gone: it is reported
                // once per name, all its ports are queued for removal and the rest of the loop is
                // skipped for it.
                if (!newFramesMap.ContainsKey(fibexId))
                {
                    // frame in data exchange with torneTec ECU node is not present any more in cluster file
                    if (!notifiedRemovedFrames.Contains(frameName))
                    {
                        m_SendMessage(MessageIDList.ID_1612, MessagePriority.LowPriority, this, frameName);
                        notifiedRemovedFrames.Add(frameName);
                    }

                    foreach (IElement outPort in HILFrame.GetParents(EElementType.HILOutPort))
                    {
                        IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                        if (!invalidHILPorts.Contains(hilOutPort))
                        {
                            invalidHILPorts.Add(hilOutPort);
                        }
                    }

                    foreach (IElement inPort in HILFrame.GetParents(EElementType.HILInPort))
                    {
                        IElementSuperUser hilInPort = (IElementSuperUser)inPort;
                        if (!invalidHILPorts.Contains(hilInPort))
                        {
                            invalidHILPorts.Add(hilInPort);
                        }
                    }

                    continue;
                }

                // ECUFrameId is the id that must exist in the new data; it is replaced below if
                // the frame has to be relinked.
                string ecuFrameId = (string)HILFrame.GetParameter("ECUFrameId").Value;
                // 'Q' marks an undetermined channel side; it stays 'Q' in single-channel mode and
                // for frames without ports.
                char channelSide = 'Q';
                if (m_dualChannel)
                {
                    // In dual-channel mode the side comes from the channel of the frame's first
                    // out port, or of its first in port if it has no out port, the same order
                    // CorrectECUElementReference uses.
                    if (HILFrame.GetParents(EElementType.HILOutPort).Count > 0)
                    {
                        IElement parentHILOutPort = HILFrame.GetParents(EElementType.HILOutPort)[0];
                        channelSide = (char)parentHILOutPort.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                    }

                    if (channelSide.Equals('Q') && HILFrame.GetParents(EElementType.HILInPort).Count > 0)
                    {
                        IElement parentHILInPort = HILFrame.GetParents(EElementType.HILInPort)[0];
                        channelSide = (char)parentHILInPort.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                    }
                }

                // The reference is wrong when the stored ECU frame id is absent from the new file
                // or, in dual-channel mode, the frame is no longer on the HIL frame's channel; a
                // new ECU frame with the same FIBEX id is then chosen.
                if (!this.CorrectECUElementReference(HILFrame, ecuFrameId))
                {
                    if (!notifiedRelinkedFrames.Contains(frameName))
                    {
                        m_SendMessage(MessageIDList.ID_1617, MessagePriority.LowPriority, this, frameName);
                        notifiedRelinkedFrames.Add(frameName);
                    }

                    // Working copies, since the selection below removes frames from them while the
                    // maps are reused for other HIL frames with the same FIBEX id.
                    IList<IElementSuperUser> oldFrames = new List<IElementSuperUser>(oldFramesMap[fibexId]);
                    IList<IElementSuperUser> newFrames = new List<IElementSuperUser>(newFramesMap[fibexId]);
                    IList<IElementSuperUser> candidateHILFrames = new List<IElementSuperUser>(HILFramesMap[fibexId]);

                    IElementSuperUser correctFrame = null;
                    // Quick path: exactly one old frame, one new frame and one HIL frame share the
                    // FIBEX id, so the match is unambiguous.
                    if (oldFrames.Count == newFrames.Count && newFrames.Count == candidateHILFrames.Count && candidateHILFrames.Count == 1)
                    {
                        correctFrame = newFrames[0];
                    }
                    else
                    {
                        // calculate most likely occurance of HIL frame
                        int maximumOccurance = m_dualChannel ? 2 : 1;
                        // In dual-channel mode one ECU frame can back two HIL frames, one per
                        // channel, so a frame leaves the pool only after being claimed twice, in
                        // single-channel mode after once. Example: dual channel, two candidates
                        // with correct references to frame F; the first raises F's count to 1, the
                        // second to 2, and F is removed.
                        IDictionary<IElementSuperUser, int> occurancies = new Dictionary<IElementSuperUser, int>(oldFrames.Count + newFrames.Count);
                        // local list to avoid modification of collection within enumeration
                        foreach (IElementSuperUser candidateHILFrame in new List<IElementSuperUser>(candidateHILFrames))
                        {
                            string candidateFrameId = (string)candidateHILFrame.GetParameter("ECUFrameId").Value;
                            // Candidates whose own reference is still correct drop out of the
                            // competition, and the frame they point to is counted as used in both
                            // the old and the new pool.
                            if (CorrectECUElementReference(candidateHILFrame, candidateFrameId))
                            {
                                RemoveElementWithId(candidateHILFrames, candidateHILFrame.Id);
                                IElementSuperUser matchingOldFrame = GetElementWithId(oldFrames, candidateFrameId);
                                if (matchingOldFrame != null && !occurancies.ContainsKey(matchingOldFrame))
                                {
                                    occurancies.Add(matchingOldFrame, 0);
                                }

                                if (matchingOldFrame != null)
                                {
                                    occurancies[matchingOldFrame]++;
                                    if (occurancies[matchingOldFrame] == maximumOccurance)
                                    {
                                        RemoveElementWithId(oldFrames, candidateFrameId);
                                    }
                                }

                                IElementSuperUser matchingNewFrame = GetElementWithId(newFrames, candidateFrameId);
                                if (matchingNewFrame != null && !occurancies.ContainsKey(matchingNewFrame))
                                {
                                    occurancies.Add(matchingNewFrame, 0);
                                }

                                if (matchingNewFrame != null)
                                {
                                    occurancies[matchingNewFrame]++;
                                    if (occurancies[matchingNewFrame] == maximumOccurance)
                                    {
                                        RemoveElementWithId(newFrames, candidateFrameId);
                                    }
                                }
                            }
                        }

                        // local list to avoid modification of collection within enumeration
                        foreach (IElementSuperUser oldFrame in new List<IElementSuperUser>(oldFrames))
                        {
                            // In single-channel mode an old frame whose id still exists in the new
                            // file is treated as taken and dropped from both pools; this step is
                            // skipped in dual-channel mode.
                            if (newECUNetworkData.ContainsElement(oldFrame.Id) && !m_dualChannel)
                            {
                                RemoveElementWithId(oldFrames, oldFrame.Id);
                                RemoveElementWithId(newFrames, oldFrame.Id);
                            }
                        }

                        // With a known channel side, frames that have no out port and no in port
                        // on that channel are dropped from all three pools.
                        if (m_dualChannel && !channelSide.Equals('Q'))
                        {
                            // remove all frames living in "wrong" channel
                            IList<IElementSuperUser>[] collections = { oldFrames, newFrames, candidateHILFrames };
                            foreach (IList<IElementSuperUser> collection in collections)
                            {
                                foreach (IElementSuperUser frame in new List<IElementSuperUser>(collection))
                                {
                                    bool deleteFrame = true;
                                    // ECU frames hang under ECU ports and HIL frames under HIL
                                    // ports, so the parent type follows the frame's element type.
                                    EElementType parentType = frame.Type == EElementType.ECUFrame ? EElementType.ECUOutPort : EElementType.HILOutPort;
                                    foreach (IElement portElement in frame.GetParents(parentType))
                                    {
                                        char frameChannelSide = (char)portElement.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                                        if (frameChannelSide.Equals(channelSide))
                                        {
                                            deleteFrame = false;
                                            break;
                                        }
                                    }
                                    if (deleteFrame)
                                    {
                                        parentType = frame.Type == EElementType.ECUFrame ? EElementType.ECUInPort : EElementType.HILInPort;
                                        foreach (IElement portElement in frame.GetParents(parentType))
                                        {
                                            char frameChannelSide = (char)portElement.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                                            if (frameChannelSide.Equals(channelSide))
                                            {
                                                deleteFrame = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (deleteFrame)
                                    {
                                        RemoveElementWithId(collection, frame.Id);
                                    }
                                }
                            }
                        }

                        // One remaining candidate and one remaining new frame settle the match.
                        if (candidateHILFrames.Count == 1 && newFrames.Count == 1)
                        {
                            correctFrame = newFrames[0];
                        }

                        // Only exactly two remaining new frames are resolved further; with any
                        // other count correctFrame keeps the value set above, which may be null.
                        if (newFrames.Count == 2)
                        {
                            // try to select frame with highest priority --> base cycle == 0 and cycle repetition == 1
                            IList<IElementSuperUser>[] cycleCollections = { oldFrames, newFrames };
                            foreach (IList<IElementSuperUser> collection in cycleCollections)
                            {
                                foreach (IElementSuperUser frame in new List<IElementSuperUser>(collection))
                                {
                                    if ((int)frame.GetParameter("BaseCycle").Value != 0 ||
                                       (int)frame.GetParameter("CycleRepetition").Value != 1)
                                    {
                                        RemoveElementWithId(collection, frame.Id);
                                    }
                                }
                            }

                            // try to select frame by slot id
                            if (oldFrames.Count == 2 && newFrames.Count == 2)
                            {
                                // The slot order is only trusted when every out port of the old
                                // and new frames belongs to one and the same ECU; a port without
                                // an ECU or a second ECU stops the scan.
                                bool sentBySameECU = true;
                                IElement sendingECU = null;
                                IList<IElementSuperUser>[] slotCollections = { oldFrames, newFrames };
                                foreach (IList<IElementSuperUser> collection in slotCollections)
                                {
                                    foreach (IElementSuperUser frame in collection)
                                    {
                                        foreach (IElement portElement in frame.GetParents(EElementType.ECUOutPort))
                                        {
                                            // resolve sending ECU
                                            if (portElement.GetParents(EElementType.ECU).Count < 1)
                                            {
                                                sentBySameECU = false;
                                                break;
                                            }

                                            // The first ECU seen becomes the reference for all
                                            // following ports.
                                            IElement currentECU = portElement.GetParents(EElementType.ECU)[0];
                                            if (sendingECU == null)
                                            {
                                                sendingECU = currentECU;
                                            }
                                            else if (!sendingECU.Id.Equals(currentECU.Id))
                                            {
                                                sentBySameECU = false;
                                                break;
                                            }
                                        }
                                        if (!sentBySameECU)
                                        {
                                            break;
                                        }
                                    }
                                    if (!sentBySameECU)
                                    {
                                        break;
                                    }
                                }

                                // if all frames are sent by the same ECU
                                if (sentBySameECU)
                                {
                                    // The old frame the HIL frame referred to keeps its rank among
                                    // the pair. Example: old slots 5 and 9 with reference slot 5
                                    // give lowestIsCorrect true; new slots 12 and 7 then select
                                    // newFrames[1], slot 7.
                                    int slotIdFound = (int)((IElement)HILFrame.GetParameter("ECUFrameRef").Value).GetParameter("SlotId").Value;
                                    int slotIdOldA = (int)oldFrames[0].GetParameter("SlotId").Value;
                                    int slotIdOldB = (int)oldFrames[1].GetParameter("SlotId").Value;
                                    bool lowestIsCorrect = slotIdFound == slotIdOldA ? slotIdOldA < slotIdOldB : slotIdOldA >= slotIdOldB;
                                    int slotIdA = (int)newFrames[0].GetParameter("SlotId").Value;
                                    int slotIdB = (int)newFrames[1].GetParameter("SlotId").Value;
                                    correctFrame = lowestIsCorrect ? slotIdA < slotIdB ? newFrames[0] : newFrames[1] : slotIdA < slotIdB ? newFrames[1] : newFrames[0];
                                }
                            }
                        }
                    }

                    if (correctFrame != null)
                    {
                        // HIL ids follow the ECU id, with the channel letter appended in
                        // dual-channel mode. Example: new frame 'F12' on channel B gives HIL frame
                        // id 'F12B'; ChangeElementId is skipped when the id already matches.
                        string correctHILFrameId = correctFrame.Id;
                        if (m_dualChannel)
                        {
                            if (channelSide == 'A' || channelSide == 'B')
                            {
                                correctHILFrameId += channelSide;
                            }
                        }

                        if (!HILFrame.Id.Equals(correctHILFrameId))
                        {
                            torneTecNodeData.ChangeElementId(HILFrame.Id, correctHILFrameId);
                        }

                        // ECUFrameId now names the new frame, while ECUFrameRef still points at
                        // the frame it referenced before, which the content type check below reads
                        // as the old frame.
                        HILFrame.GetParameter("ECUFrameId").Value = correctFrame.Id;
                        foreach (IElement HILSignalInstance in HILFrame.GetChildren(EElementType.HILSignalInstance))
                        {
                            // Each signal instance is matched by FIBEX id in the chosen frame and
                            // renamed like the frame; instances without a match keep their ids and
                            // are removed below if their FIBEX id is gone from the frame.
                            IElementSuperUser newSignalInstance = this.TryGetNewSignalInstance((IElementSuperUser)HILSignalInstance.GetParameter("ECUSignalInstanceRef").Value, correctFrame);
                            if (newSignalInstance != null)
                            {
                                string correctSignalInstanceId = newSignalInstance.Id;
                                if (m_dualChannel)
                                {
                                    if (channelSide == 'A' || channelSide == 'B')
                                    {
                                        correctSignalInstanceId = correctSignalInstanceId.Insert(correctSignalInstanceId.Length, channelSide.ToString());
                                    }
                                }

                                // change HIL signal instance ID to be equal to new ECUSignalInstance ID
                                torneTecNodeData.ChangeElementId(HILSignalInstance.Id, correctSignalInstanceId);
                                // change the ECUSignalInstanceId parameter
                                HILSignalInstance.GetParameter("ECUSignalInstanceId").Value = newSignalInstance.Id;
                            }
                        }

                        // clean task references
                        IdSPACENodeConsistencyChecker consistenceChecker = m_configurationManager.GetdSPACENodeConsistencyChecker();
                        // After relinking, each task of each port of the frame is checked against
                        // the new frame; on a mismatch a message names frame and task, and every
                        // signal instance of that port is removed from the task.
                        IdSPACENodeConfigurationSupporter configurationSupporter = m_configurationManager.GetdSPACENodeConfigurationSupporter();
                        foreach (IList<IElement> HILPorts in new IList<IElement>[] { HILFrame.GetParents(EElementType.HILInPort), HILFrame.GetParents(EElementType.HILOutPort) })
                        {
                            foreach (IElement HILPort in HILPorts)
                            {
                                // A copy of the task list is iterated while signals are removed
                                // from tasks.
                                foreach (IElement task in new List<IElement>(HILPort.GetParents(EElementType.Task)))
                                {
                                    if (!consistenceChecker.IsFrameWithTaskCompatible(HILFrame.Id, task.Id, HILPort.Id, false, correctFrame))
                                    {
                                        m_SendMessage(MessageIDList.ID_1619, MessagePriority.LowPriority, this, frameName, (string)task.GetParameter("ShortName").Value);

                                        foreach (IElement signal in HILPort.GetChildren(EElementType.HILSignalInstance))
                                        {
                                            configurationSupporter.RemoveSignalFromTask(task.Id, signal.Id, HILPort.Id);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // frame has no valid link to the cluster file any more
                        if (!notifiedUnlinkedFrames.Contains(frameName))
                        {
                            m_SendMessage(MessageIDList.ID_1618, MessagePriority.LowPriority, this, frameName);
                            notifiedUnlinkedFrames.Add(frameName);
                        }

                        // No match found: the frame is reported once per name and its ports are
                        // queued; continue skips the signal handling, which needs a valid new
                        // frame.
                        foreach (IElement outPort in HILFrame.GetParents(EElementType.HILOutPort))
                        {
                            IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                            if (!invalidHILPorts.Contains(hilOutPort))
                            {
                                invalidHILPorts.Add(hilOutPort);
                            }
                        }

                        foreach (IElement inPort in HILFrame.GetParents(EElementType.HILInPort))
                        {
                            IElementSuperUser hilInPort = (IElementSuperUser)inPort;
                            if (!invalidHILPorts.Contains(hilInPort))
                            {
                                invalidHILPorts.Add(hilInPort);
                            }
                        }

                        continue;
                    }

                    // From here on ecuFrameId names the frame in the new data, whether it was
                    // relinked or valid already.
                    ecuFrameId = correctFrame.Id;
                }

                // The new-data frame that the HIL frame's signal instances are compared with.
                IElementSuperUser currentECUFrame = newECUNetworkData.GetElement(ecuFrameId);

                // remember new signal instances of the frame for simulation
                IList<IElement> existingSignals = HILFrame.GetChildren(EElementType.HILSignalInstance);
                // Existing HIL signal instances are identified by the FIBEX id of the ECU signal
                // instance they reference.
                ICollection<string> existingSignalIds = new List<string>(existingSignals.Count);
                foreach (IElement signal in existingSignals)
                {
                    existingSignalIds.Add((string)((IElementSuperUser)signal.GetParameter("ECUSignalInstanceRef").Value).GetParameter("FibexId").Value);
                }

                foreach (IElement newSignal in currentECUFrame.GetChildren(EElementType.ECUSignalInstance))
                {
                    IElementSuperUser newSignalInstance = (IElementSuperUser)newSignal;
                    string signalFibexId = (string)newSignalInstance.GetParameter("FibexId").Value;
                    // A FIBEX id new to this frame is recorded for later simulation together with
                    // the ECU port of the frame's first out port; a frame with only in ports
                    // records the instance with no port, so it is reported later but assigned
                    // nowhere.
                    if (!existingSignalIds.Contains(signalFibexId))
                    {
                        if (!m_SignalInstancesToBeSimulated.ContainsKey(newSignalInstance.Id))
                        {
                            m_SignalInstancesToBeSimulated.Add(newSignalInstance.Id, new List<string>(2));
                        }

                        IList<IElement> signalParentOutPorts = HILFrame.GetParents(EElementType.HILOutPort);
                        if (signalParentOutPorts.Count > 0)
                        {
                            string ecuPortId = (string)signalParentOutPorts[0].GetParameter("ECUPortId").Value;
                            if (!m_SignalInstancesToBeSimulated[newSignalInstance.Id].Contains(ecuPortId))
                            {
                                m_SignalInstancesToBeSimulated[newSignalInstance.Id].Add(ecuPortId);
                            }
                        }
                    }
                    else if (!oldECUNetworkData.ContainsElement(newSignalInstance.Id))
                    {
                        // A known FIBEX id whose instance id is absent from the old data means the
                        // instance was renamed; only the first matching HIL signal instance takes
                        // the new id, and only in ECUSignalInstanceId.
                        foreach (IElement existingSignal in HILFrame.GetChildren(EElementType.HILSignalInstance))
                        {
                            if (signalFibexId.Equals((string)((IElementSuperUser)existingSignal.GetParameter("ECUSignalInstanceRef").Value).GetParameter("FibexId").Value))
                            {
                                existingSignal.GetParameter("ECUSignalInstanceId").Value = newSignalInstance.Id;
                                break;
                            }
                        }
                    }
                }

                // collect HIL signal instances which are not contained in the frame any more
                IList<IElement> newSignals = currentECUFrame.GetChildren(EElementType.ECUSignalInstance);
                // Instances whose FIBEX id is missing from the current frame are collected with
                // their ports that are not already queued for removal.
                ICollection<string> newSignalIds = new List<string>(newSignals.Count);
                foreach (IElement signal in newSignals)
                {
                    newSignalIds.Add((string)signal.GetParameter("FibexId").Value);
                }

                IDictionary<string, ICollection<IElementSuperUser>> removedSignalPorts = new Dictionary<string, ICollection<IElementSuperUser>>();
                foreach (IElement signal in HILFrame.GetChildren(EElementType.HILSignalInstance))
                {
                    IElementSuperUser HILSignalInstance = (IElementSuperUser)signal;
                    string signalInstanceFibexId = (string)((IElementSuperUser)HILSignalInstance.GetParameter("ECUSignalInstanceRef").Value).GetParameter("FibexId").Value;
                    // The ContainsKey check keeps an instance from being collected twice.
                    if (!newSignalIds.Contains(signalInstanceFibexId) && !removedSignalPorts.ContainsKey(HILSignalInstance.Id))
                    {
                        removedSignalPorts.Add(HILSignalInstance.Id, new List<IElementSuperUser>(10));
                        foreach (IElement outPort in HILSignalInstance.GetParents(EElementType.HILOutPort))
                        {
                            IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                            if (!invalidHILPorts.Contains(hilOutPort) && !removedSignalPorts[HILSignalInstance.Id].Contains(hilOutPort))
                            {
                                removedSignalPorts[HILSignalInstance.Id].Add(hilOutPort);
                            }
                        }

                        foreach (IElement inPort in HILSignalInstance.GetParents(EElementType.HILInPort))
                        {
                            IElementSuperUser hilInPort = (IElementSuperUser)inPort;
                            if (!invalidHILPorts.Contains(hilInPort) && !removedSignalPorts[HILSignalInstance.Id].Contains(hilInPort))
                            {
                                removedSignalPorts[HILSignalInstance.Id].Add(hilInPort);
                            }
                        }
                    }
                }

                // remove these signal instances from simulation and monitoring
                foreach (string removedSignalId in removedSignalPorts.Keys)
                {
                    IdSPACENodeConfigurationSupporterExtended supporterExtended = m_configurationManager.GetdSPACENodeConfigurationSupporter() as IdSPACENodeConfigurationSupporterExtended;
                    // The existence check skips instances that are no longer in the node data. The
                    // parent frame and the names are read before the removal calls, since they are
                    // needed for the message and the task repair afterwards.
                    if (torneTecNodeData.ContainsElement(removedSignalId))
                    {
                        IElementSuperUser removedSignal = torneTecNodeData.GetElement(removedSignalId);
                        IElement parentHILFrame = removedSignal.GetParents(EElementType.HILFrame)[0];
                        IElement ecuSignal = ((IElementSuperUser)removedSignal.GetParameter("ECUSignalInstanceRef").Value).GetParents(EElementType.ECUSignal)[0];
                        IElement ecuFrame = (IElement)parentHILFrame.GetParameter("ECUFrameRef").Value;
                        string signalName = (string)ecuSignal.GetParameter("ShortName").Value;
                        string ecuFrameName = (string)ecuFrame.GetParameter("ShortName").Value;
                        if (!notifiedRemovedSignals.Contains(signalName + ecuFrameName))
                        {
                            m_SendMessage(MessageIDList.ID_1614, MessagePriority.LowPriority, this, signalName, ecuFrameName);
                            notifiedRemovedSignals.Add(signalName + ecuFrameName);
                        }

                        // Remembers the first task of each port before removal, so a frame left
                        // empty can be handed back to the same tasks.
                        IDictionary<string, string> portTasks = new Dictionary<string, string>();
                        foreach (IElementSuperUser HILPort in removedSignalPorts[removedSignalId])
                        {
                            if (HILPort.GetParents(EElementType.Task).Count > 0 && !portTasks.ContainsKey(HILPort.Id))
                            {
                                portTasks.Add(HILPort.Id, HILPort.GetParents(EElementType.Task)[0].Id);
                            }

                            string ecuPortId = ((IElementSuperUser)HILPort.GetParameter("ECUPortRef").Value).Id;
                            // Ports marked IsSimulated lose the signal from simulation, the others
                            // from monitoring; the ECU port id comes from the port's ECUPortRef.
                            if ((bool)HILPort.GetParameter("IsSimulated").Value)
                            {
                                supporterExtended.RemoveSignalFromSimulation(nodeId, removedSignalId, ecuPortId, false, true);
                            }
                            else
                            {
                                supporterExtended.RemoveSignalFromMonitoring(nodeId, removedSignalId, ecuPortId, false, true);
                            }
                        }

                        // keep frames without signals assigned to the tasks of their ports
                        if (parentHILFrame != null && parentHILFrame.GetChildren(EElementType.HILSignalInstance).Count == 0)
                        {
                            // Only ports that had a task recorded above are reassigned, each to
                            // that task through the same port.
                            foreach (IElement HILPort in parentHILFrame.GetParents(EElementType.HILOutPort))
                            {
                                if (portTasks.ContainsKey(HILPort.Id))
                                {
                                    supporterExtended.AssignFrameToTask(portTasks[HILPort.Id], parentHILFrame.Id, HILPort.Id);
                                }
                            }

                            foreach (IElement HILPort in parentHILFrame.GetParents(EElementType.HILInPort))
                            {
                                if (portTasks.ContainsKey(HILPort.Id))
                                {
                                    supporterExtended.AssignFrameToTask(portTasks[HILPort.Id], parentHILFrame.Id, HILPort.Id);
                                }
                            }
                        }
                    }
                }

                // connect HIL signal instances whose ECU signal has changed to the matching HIL signal
                foreach (IElement HILSignalInstance in HILFrame.GetChildren(EElementType.HILSignalInstance))
                {
                    // ECUSignalInstanceId holds the id in the new data while ECUSignalInstanceRef
                    // still points into the old data, so comparing their parent ECU signals shows
                    // whether the instance now belongs to another signal.
                    string newSignalInstanceId = (string)HILSignalInstance.GetParameter("ECUSignalInstanceId").Value;
                    string oldSignalInstanceId = ((IElementSuperUser)HILSignalInstance.GetParameter("ECUSignalInstanceRef").Value).Id;
                    if (oldECUNetworkData.ContainsElement(oldSignalInstanceId) && newECUNetworkData.ContainsElement(newSignalInstanceId))
                    {
                        // Only instances whose old id exists in the old data and whose current id
                        // exists in the new data are compared; the others are left as they are.
                        IElement oldECUSignal = oldECUNetworkData.GetElement(oldSignalInstanceId).GetParents(EElementType.ECUSignal)[0];
                        IElement newECUSignal = newECUNetworkData.GetElement(newSignalInstanceId).GetParents(EElementType.ECUSignal)[0];
                        if (!oldECUSignal.Id.Equals(newECUSignal.Id))
                        {
                            // The instance is detached from its HIL signal and attached to the HIL
                            // signal of the new ECU signal, created if needed. In dual-channel
                            // mode the channel letter is the last character of the instance id.
                            // Example: instance 'SI4A' moving to signal 'S9' joins HIL signal
                            // 'S9A'.
                            torneTecNodeData.DisconnectElements(HILSignalInstance.GetParents(EElementType.HILSignal)[0].Id, HILSignalInstance.Id);
                            string HILSignalId = newECUSignal.Id;
                            if (m_dualChannel)
                            {
                                char signalChannelSide = HILSignalInstance.Id[HILSignalInstance.Id.Length - 1];
                                HILSignalId = HILSignalId.Insert(HILSignalId.Length, signalChannelSide.ToString());
                            }

                            IElementSuperUser HILSignal;
                            if (!torneTecNodeData.ContainsElement(HILSignalId))
                            {
                                HILSignal = m_torneTecNodeData.CreateElement(HILSignalId, EElementType.HILSignal);
                                HILSignal.GetParameter("ShortName").Value = newECUSignal.GetParameter("ShortName").Value;
                                HILSignal.GetParameter("ECUSignalId").Value = newECUSignal.Id;
                                HILSignal.GetParameter("ECUSignalRef").Value = newECUSignal;
                                // A newly created HIL signal is paired both ways with the HIL
                                // signal of the same ECU signal on the other channel, if that
                                // exists; any last letter other than 'B' yields partner suffix
                                // 'B'.
                                if (m_dualChannel)
                                {
                                    char signalChannelSide = HILSignalInstance.Id[HILSignalInstance.Id.Length - 1];
                                    string otherChannelSide = "B";
                                    if (signalChannelSide.Equals('B'))
                                    {
                                        otherChannelSide = "A";
                                    }

                                    string relatedHILSignalId = newECUSignal.Id.Insert(newECUSignal.Id.Length, otherChannelSide);
                                    if (m_torneTecNodeData.ContainsElement(relatedHILSignalId))
                                    {
                                        IElement relatedHILSignal = (IElement)m_torneTecNodeData.GetElement(relatedHILSignalId);
                                        HILSignal.GetParameter("RelatedHILSignalOnTheSecondChannel").Value = relatedHILSignal;
                                        relatedHILSignal.GetParameter("RelatedHILSignalOnTheSecondChannel").Value = HILSignal;
                                    }
                                }
                            }
                            else
                            {
                                HILSignal = m_torneTecNodeData.GetElement(HILSignalId);
                            }

                            ((IdSPACENodeConfigurationSupporterExtended)m_configurationManager.GetdSPACENodeConfigurationSupporter()).SetInitialSignalParameters((IElement)currentECUFrame, (IElement)HILSignal);
                            // Initial parameters are set from the new frame before the instance is
                            // connected to the signal.
                            torneTecNodeData.ConnectElements(HILSignalId, HILSignalInstance.Id);
                        }
                    }
                }

                // check for frame content changes that mean ports should no longer be in the configuration
                IElementSuperUser oldECUFrame = (IElementSuperUser)HILFrame.GetParameter("ECUFrameRef").Value;
                // The content type of the old referenced frame is compared with that of the new
                // frame.
                EFrameContentType oldFrameContentType = (EFrameContentType)oldECUFrame.GetParameter("FrameContentType").Value;
                EFrameContentType newFrameContentType = (EFrameContentType)currentECUFrame.GetParameter("FrameContentType").Value;
                // XCPMasterNodeId was excluded from the parameter copy above, so it still holds
                // the node's own value.
                string ecuNode = (string)torneTecNode.GetParameter("XCPMasterNodeId").Value;
                // Only a change of content type is acted on. Without XCPMasterNodeId a switch to
                // MasterSlaveCoding queues every port of the frame; with it, a switch to
                // MasterSlaveCoding or Sleeping queues only the ports whose ECUId differs from it.
                if (!oldFrameContentType.Equals(newFrameContentType))
                {
                    if (ecuNode == null)
                    {
                        if (newFrameContentType.Equals(EFrameContentType.MasterSlaveCoding))
                        {
                            if (!notifiedRemovedFrames.Contains(frameName))
                            {
                                m_SendMessage(MessageIDList.ID_1621, MessagePriority.LowPriority, this, frameName);
                                notifiedRemovedFrames.Add(frameName);
                            }

                            foreach (IElement outPort in HILFrame.GetParents(EElementType.HILOutPort))
                            {
                                IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                                if (!invalidHILPorts.Contains(hilOutPort))
                                {
                                    invalidHILPorts.Add(hilOutPort);
                                }
                            }

                            foreach (IElement inPort in HILFrame.GetParents(EElementType.HILInPort))
                            {
                                IElementSuperUser hilInPort = (IElementSuperUser)inPort;
                                if (!invalidHILPorts.Contains(hilInPort))
                                {
                                    invalidHILPorts.Add(hilInPort);
                                }
                            }
                        }
                    }
                    else if (newFrameContentType.Equals(EFrameContentType.MasterSlaveCoding) ||
                             newFrameContentType.Equals(EFrameContentType.Sleeping))
                    {
                        // remove ports of other ECUs
                        if (!notifiedRemovedFrames.Contains(frameName))
                        {
                            m_SendMessage(MessageIDList.ID_1621, MessagePriority.LowPriority, this, frameName);
                            notifiedRemovedFrames.Add(frameName);
                        }

                        foreach (IElement outPort in HILFrame.GetParents(EElementType.HILOutPort))
                        {
                            IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                            if (!hilOutPort.GetParameter("ECUId").Value.Equals(ecuNode) &&
                                !invalidHILPorts.Contains(hilOutPort))
                            {
                                invalidHILPorts.Add(hilOutPort);
                            }
                        }

                        foreach (IElement inPort in HILFrame.GetParents(EElementType.HILInPort))
                        {
                            IElementSuperUser hilInPort = (IElementSuperUser)inPort;
                            if (!hilInPort.GetParameter("ECUId").Value.Equals(ecuNode) &&
                                !invalidHILPorts.Contains(hilInPort))
                            {
                                invalidHILPorts.Add(hilInPort);
                            }
                        }
                    }
                }
            }

            // remove all invalid ports from data structure
            RemoveInvalidPorts(invalidHILPorts);

            // remove HIL LPDUs with invalid references and connect their frames to the new LPDUs
            ICollection<string> invalidHILLPDUIds = new List<string>();
            // Iterates over a snapshot, so HIL LPDUs created inside the loop are neither visited
            // nor counted below.
            IList<IElementSuperUser> HILLPDUs = new List<IElementSuperUser>(torneTecNodeData.GetElements(EElementType.HILLPDU));
            foreach (IElementSuperUser HILLPDU in HILLPDUs)
            {
                string ecuLPDUId = (string)HILLPDU.GetParameter("ECULPDUId").Value;
                // An LPDU whose ECU LPDU id no longer resolves correctly is deleted after the
                // loop; first its child frames are connected to HIL LPDUs for the LPDUs of their
                // new ECU frame.
                if (!CorrectECUElementReference(HILLPDU, ecuLPDUId))
                {
                    foreach (IElement HILFrame in HILLPDU.GetChildren(EElementType.HILFrame))
                    {
                        IList<IElement> ecuLPDUs = ((IElement)HILFrame.GetParameter("ECUFrameRef").Value).GetParents(EElementType.ECULPDU);
                        IList<IElement> frameHILLPDUs = HILFrame.GetParents(EElementType.HILLPDU);
                        // Counts the frame's HIL LPDUs that exist in the snapshot and compares
                        // them with the LPDUs of the ECU frame in ECUFrameRef. Example: that frame
                        // has one LPDU and the HIL frame one snapshot LPDU, 1 equals 1, so it is
                        // reconnected.
                        int remainingHILLPDUCount = frameHILLPDUs.Count;
                        foreach (IElement frameHILLPDU in frameHILLPDUs)
                        {
                            if (!HILLPDUs.Contains((IElementSuperUser)frameHILLPDU))
                            {
                                remainingHILLPDUCount--;
                            }
                        }

                        if (ecuLPDUs.Count == remainingHILLPDUCount)
                        {
                            string ecuFrameId = (string)HILFrame.GetParameter("ECUFrameId").Value;
                            if (newECUNetworkData.ContainsElement(ecuFrameId))
                            {
                                // The new ECU frame comes from ECUFrameId, so frames relinked in
                                // the frame pass are reconnected to the LPDUs of their new frame.
                                IElementSuperUser newECUFrame = newECUNetworkData.GetElement(ecuFrameId);
                                IList<IElement> newECULPDUs = newECUFrame.GetParents(EElementType.ECULPDU);
                                // ECU LPDU ids already served by one of the frame's HIL LPDUs are
                                // skipped, so each new ECU LPDU gets one connection.
                                IList<string> connectedECULPDUIds = new List<string>(frameHILLPDUs.Count);
                                foreach (IElement frameHILLPDU in frameHILLPDUs)
                                {
                                    connectedECULPDUIds.Add((string)frameHILLPDU.GetParameter("ECULPDUId").Value);
                                }

                                foreach (IElement newECULPDU in newECULPDUs)
                                {
                                    if (!connectedECULPDUIds.Contains(newECULPDU.Id))
                                    {
                                        IElementSuperUser newHILLPDU;
                                        char lpduChannelSide = 'Q';
                                        string newHILLPDUId = newECULPDU.Id;
                                        if (m_dualChannel)
                                        {
                                            // The channel letter is the last character of the HIL
                                            // frame id; it is appended to the LPDU id only if it
                                            // is 'A' or 'B'.
                                            lpduChannelSide = HILFrame.Id[HILFrame.Id.Length - 1];
                                            if (lpduChannelSide == 'A' || lpduChannelSide == 'B')
                                            {
                                                newHILLPDUId = newHILLPDUId.Insert(newHILLPDUId.Length, lpduChannelSide.ToString());
                                            }
                                        }

                                        // An existing HIL LPDU with that id is reused; otherwise a
                                        // new one is created and filled from the ECU LPDU.
                                        if (!m_torneTecNodeData.ContainsElement(newHILLPDUId))
                                        {
                                            newHILLPDU = m_torneTecNodeData.CreateElement(newHILLPDUId, EElementType.HILLPDU);
                                            newHILLPDU.GetParameter("ShortName").Value = newECULPDU.GetParameter("ShortName").Value;
                                            newHILLPDU.GetParameter("ECULPDUId").Value = newECULPDU.Id;
                                            newHILLPDU.GetParameter("ECULPDURef").Value = newECULPDU;
                                            if (m_dualChannel)
                                            {
                                                ((IdSPACENodeConfigurationSupporterExtended)m_configurationManager.GetdSPACENodeConfigurationSupporter()).SetRelatedLPDUOnTheSecondChannel(newECULPDU, new StringBuilder(), lpduChannelSide.ToString(), (IElement)newHILLPDU);
                                            }

                                            // Buffer mode and PDU type of the new HIL LPDU are
                                            // configured from the ECU LPDU and the new ECU frame,
                                            // the same calls the later reconfiguration steps make
                                            // for all LPDUs.
                                            this.CfgSupporterExtended.ConfigureLPDUCommonBufferMode(newECULPDU, (IElement)newHILLPDU);
                                            this.CfgSupporterExtended.ConfigureFlexRayPDUType(newECUFrame, newHILLPDU);
                                        }
                                        else
                                        {
                                            newHILLPDU = torneTecNodeData.GetElement(newHILLPDUId);
                                        }

                                        // The LPDU becomes parent of the frame and child of every
                                        // out and in port of the frame.
                                        torneTecNodeData.ConnectElements(newHILLPDU.Id, HILFrame.Id);
                                        foreach (IElement HILPort in HILFrame.GetParents(EElementType.HILOutPort))
                                        {
                                            torneTecNodeData.ConnectElements(HILPort.Id, newHILLPDU.Id);
                                        }

                                        foreach (IElement HILPort in HILFrame.GetParents(EElementType.HILInPort))
                                        {
                                            torneTecNodeData.ConnectElements(HILPort.Id, newHILLPDU.Id);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The LPDU is queued for deletion whether or not its frames could be
                    // reconnected.
                    invalidHILLPDUIds.Add(HILLPDU.Id);
                }
            }

            // Deletion happens after the loop, so the snapshot is not changed while it is walked.
            foreach (string invalidHILLPDUId in invalidHILLPDUIds)
            {
                torneTecNodeData.DeleteElement(invalidHILLPDUId);
            }

            // remove all invalid ports from data structure
            RemoveInvalidPorts(invalidHILPorts);

            // update all HIL signals
            ICollection<string> removedHILSignalIds = new List<string>();
            // Dedupe lists so each signal name is reported once per kind of change.
            ICollection<string> notifiedAddedValidities = new List<string>();
            ICollection<string> notifiedRemovedValidities = new List<string>();
            foreach (IElementSuperUser HILSignal in torneTecNodeData.GetElements(EElementType.HILSignal))
            {
                string signalName = (string)HILSignal.GetParameter("ShortName").Value;
                string ecuSignalId = (string)HILSignal.GetParameter("ECUSignalId").Value;
                // HIL signals whose ECU signal vanished are only listed here and handled after the
                // loop; the others are compared with their new ECU signal through the first coding
                // child.
                if (!newECUNetworkData.ContainsElement(ecuSignalId))
                {
                    removedHILSignalIds.Add(HILSignal.Id);
                }
                else
                {
                    // ECUSignalRef still points at the old ECU signal, so old and new coding can
                    // be compared.
                    IElementSuperUser oldECUSignal = (IElementSuperUser)HILSignal.GetParameter("ECUSignalRef").Value;
                    IElementSuperUser newECUSignal = newECUNetworkData.GetElement(ecuSignalId);
                    IElement oldCoding = oldECUSignal.GetChildren(EElementType.ECUCoding)[0];
                    IElement newCoding = newECUSignal.GetChildren(EElementType.ECUCoding)[0];
                    IParameterAccess parameterAccess = m_configurationManager.GetParameterAccess();
                    EDataTypes oldDataType = (EDataTypes)oldCoding.GetParameter("CodedDataType").Value;
                    EDataTypes newDataType = (EDataTypes)newCoding.GetParameter("CodedDataType").Value;
                    // A changed coded data type resets the coded initial and default values to
                    // zero and revisits the alive counter option of every out port carrying the
                    // signal.
                    if (oldDataType != newDataType)
                    {
                        HILSignal.GetParameter("CodedInitialValue").Value = Convert.ToUInt64(0);
                        HILSignal.GetParameter("CodedDefaultValue").Value = Convert.ToUInt64(0);
                        foreach (IElement HILSignalInstance in HILSignal.GetChildren(EElementType.HILSignalInstance))
                        {
                            foreach (IElement outPort in HILSignalInstance.GetParents(EElementType.HILOutPort))
                            {
                                IElementSuperUser hilOutPort = (IElementSuperUser)outPort;
                                // Alive counters are allowed for every type except the string,
                                // 64-bit integer, float and byte field types listed. An enabled,
                                // configurable counter that is no longer allowed is switched off
                                // and locked; a locked option whose type now allows it is
                                // unlocked, its value left alone.
                                bool aliveCounterAllowed = newDataType != EDataTypes.A_UNICODE2STRING &&
                                                           newDataType != EDataTypes.A_ASCIISTRING &&
                                                           newDataType != EDataTypes.A_INT64 &&
                                                           newDataType != EDataTypes.A_UINT64 &&
                                                           newDataType != EDataTypes.A_FLOAT32 &&
                                                           newDataType != EDataTypes.A_FLOAT64 &&
                                                           newDataType != EDataTypes.A_BYTEFIELD;
                                if (hilOutPort.GetParameter("IsUsedAsAliveCounter").Configurable)
                                {
                                    if ((bool)hilOutPort.GetParameter("IsUsedAsAliveCounter").Value && !aliveCounterAllowed)
                                    {
                                        parameterAccess.SetParameter<bool>((IElement)hilOutPort, "IsUsedAsAliveCounter", false);
                                        parameterAccess.SetConfigurable((IElement)hilOutPort, "IsUsedAsAliveCounter", false);
                                    }
                                }
                                else if (aliveCounterAllowed)
                                {
                                    parameterAccess.SetConfigurable((IElement)hilOutPort, "IsUsedAsAliveCounter", true);
                                }
                            }
                        }
                    }

                    // A missing InvalidValueCorrectness counts as false; the XOR is true only when
                    // the flag differs between old and new coding.
                    bool oldInvalidValueCorrectness = oldCoding.GetParameter("InvalidValueCorrectness").Value != null && (bool)oldCoding.GetParameter("InvalidValueCorrectness").Value;
                    bool newInvalidValueCorrectness = newCoding.GetParameter("InvalidValueCorrectness").Value != null && (bool)newCoding.GetParameter("InvalidValueCorrectness").Value;
                    if (oldInvalidValueCorrectness ^ newInvalidValueCorrectness)
                    {
                        // Turning the flag on only unlocks ValidityPort and the validity variables
                        // of the out ports; turning it off forces them to false and locks them.
                        if (newInvalidValueCorrectness)
                        {
                            parameterAccess.SetConfigurable((IElement)HILSignal, "ValidityPort", true);
                            foreach (IElement HILSignalInstance in HILSignal.GetChildren(EElementType.HILSignalInstance))
                            {
                                foreach (IElement outPort in HILSignalInstance.GetParents(EElementType.HILOutPort))
                                {
                                    parameterAccess.SetConfigurable(outPort, "GenerateTRCSignalValidityVariables", true);
                                }
                            }

                            if (!notifiedAddedValidities.Contains(signalName))
                            {
                                m_SendMessage(MessageIDList.ID_1622, MessagePriority.LowPriority, this, signalName);
                                notifiedAddedValidities.Add(signalName);
                            }
                        }
                        else
                        {
                            parameterAccess.SetParameter<bool>((IElement)HILSignal, "ValidityPort", false);
                            parameterAccess.SetConfigurable((IElement)HILSignal, "ValidityPort", false);
                            foreach (IElement HILSignalInstance in HILSignal.GetChildren(EElementType.HILSignalInstance))
                            {
                                foreach (IElement outPort in HILSignalInstance.GetParents(EElementType.HILOutPort))
                                {
                                    parameterAccess.SetParameter<bool>(outPort, "GenerateTRCSignalValidityVariables", false);
                                    parameterAccess.SetConfigurable(outPort, "GenerateTRCSignalValidityVariables", false);
                                }
                            }

                            if (!notifiedRemovedValidities.Contains(signalName))
                            {
                                m_SendMessage(MessageIDList.ID_1623, MessagePriority.LowPriority, this, signalName);
                                notifiedRemovedValidities.Add(signalName);
                            }
                        }
                    }
                }
            }

            // remove HIL signals which are not present any more in the cluster file from simulation and monitoring
            ICollection<string> notifiedRemovedHILSignals = new List<string>();
            // Ports and their simulation state are collected before any removal, so no removal
            // runs while the instance's parents are enumerated. The HIL signal itself is not
            // deleted here; signals left without instances are deleted in
            // PerformConfigurationCleanup.
            foreach (string removedHILSignalId in removedHILSignalIds)
            {
                // The signal's name is both message text and dedupe key.
                IElementSuperUser removedHILSignal = torneTecNodeData.GetElement(removedHILSignalId);
                string removedSignalName = (string)removedHILSignal.GetParameter("ShortName").Value;
                if (!notifiedRemovedHILSignals.Contains(removedSignalName))
                {
                    m_SendMessage(MessageIDList.ID_1613, MessagePriority.LowPriority, this, removedSignalName);
                    notifiedRemovedHILSignals.Add(removedSignalName);
                }

                IDictionary<string, ICollection<string>> signalInstancePorts = new Dictionary<string, ICollection<string>>();
                IDictionary<string, bool> portIsSimulated = new Dictionary<string, bool>();
                IDictionary<string, string> portECUPortIds = new Dictionary<string, string>();
                foreach (IElement signalInstance in removedHILSignal.GetChildren(EElementType.HILSignalInstance))
                {
                    signalInstancePorts.Add(signalInstance.Id, new List<string>());
                    foreach (IElement port in signalInstance.GetParents(EElementType.HILOutPort))
                    {
                        string ecuPortId = ((IElementSuperUser)port.GetParameter("ECUPortRef").Value).Id;
                        signalInstancePorts[signalInstance.Id].Add(port.Id);
                        portIsSimulated.Add(port.Id, (bool)port.GetParameter("IsSimulated").Value);
                        portECUPortIds.Add(port.Id, ecuPortId);
                    }

                    foreach (IElement port in signalInstance.GetParents(EElementType.HILInPort))
                    {
                        string ecuPortId = ((IElementSuperUser)port.GetParameter("ECUPortRef").Value).Id;
                        signalInstancePorts[signalInstance.Id].Add(port.Id);
                        portIsSimulated.Add(port.Id, (bool)port.GetParameter("IsSimulated").Value);
                        portECUPortIds.Add(port.Id, ecuPortId);
                    }
                }

                foreach (string signalInstanceId in signalInstancePorts.Keys)
                {
                    foreach (string portId in signalInstancePorts[signalInstanceId])
                    {
                        // IsSimulated was captured before the first removal, so the branch taken
                        // per port does not depend on earlier removals.
                        if (portIsSimulated[portId])
                        {
                            m_configurationManager.GetdSPACENodeConfigurationSupporter().RemoveSignalFromSimulation(nodeId, signalInstanceId, portECUPortIds[portId]);
                        }
                        else
                        {
                            m_configurationManager.GetdSPACENodeConfigurationSupporter().RemoveSignalFromMonitoring(nodeId, signalInstanceId, portECUPortIds[portId]);
                        }
                    }
                }
            }

            // True is returned even when elements were dropped; only the version and cluster
            // checks make this method return false.
            return true;
        }

        /// <summary>
        /// Copies the parameter values of one element to another element.
        /// </summary>
        /// <param name="sourceEntity">The element to copy the values from.</param>
        /// <param name="targetEntity">The element to copy the values to.</param>
        /// <param name="paramsToIgnore">The ids of the parameters which should not be copied.</param>
        private void CopyParameterValues(IElementSuperUser sourceEntity, IElementSuperUser targetEntity, params string[] paramsToIgnore)
        {
            // Every parameter of the source is written to the parameter with the same id on the
            // target unless its id is listed; a null array skips nothing.
            foreach (IParameter parameter in sourceEntity.GetParameters().Values)
            {
                if (paramsToIgnore == null || !paramsToIgnore.Contains(parameter.Id))
                {
                    targetEntity.GetParameter(parameter.Id).Value = parameter.Value;
                }
            }
        }

        /// <summary>
        /// Replaces the old cluster configuration data by the updated one.
        /// </summary>
        private void UpdateDataStructures()
        {
            // Clear and CopyTo keep the object the configuration manager hands out and fill it
            // with the new data; after this the old cluster state is gone.
            m_oldECUNetworkData.Clear();
            m_newECUNetworkData.CopyTo(m_oldECUNetworkData);
        }

        /// <summary>
        /// Tries to find the id of the ECU port in the new cluster configuration which corresponds to a port of the old one.
        /// </summary>
        /// <param name="oldECUPortId">The id of the port in the old cluster configuration.</param>
        /// <returns>The id of the corresponding port, or <see langword="null"/> if no unique port was found.</returns>
        private string TryRestoreECUPortId(string oldECUPortId)
        {
            // The old port must exist in the old data; only its first ECU and first channel parent
            // are considered.
            IElementSuperUser oldPort = m_oldECUNetworkData.GetElement(oldECUPortId);
            string ecuId = null;
            char channelSide = 'Q';
            if (oldPort.GetParents(EElementType.ECU).Count > 0)
            {
                ecuId = oldPort.GetParents(EElementType.ECU)[0].Id;
            }

            if (oldPort.GetParents(EElementType.FlexRayChannel).Count > 0)
            {
                channelSide = (char)oldPort.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
            }

            // Without an ECU or a channel the port cannot be matched, so null is returned.
            if (ecuId == null || channelSide == 'Q')
            {
                return null;
            }

            // find the frame triggered by the port in the new cluster configuration
            IElementSuperUser newFrame = null;
            // Only the first frame the old port triggered is used, and it must still exist under
            // the same id in the new data.
            if (oldPort.GetChildren(EElementType.ECUFrame).Count > 0)
            {
                string frameId = oldPort.GetChildren(EElementType.ECUFrame)[0].Id;
                if (m_newECUNetworkData.ContainsElement(frameId))
                {
                    newFrame = m_newECUNetworkData.GetElement(frameId);
                }
            }
            else
            {
                return null;
            }

            if (newFrame == null)
            {
                return null;
            }

            // collect the ports of the same ECU and channel triggering the frame
            IList<IElement> candidatePorts = new List<IElement>();
            // Candidates are ports of the old port's type that trigger that frame in the new data
            // on the same ECU and channel. Example: old out port of ECU E on channel A triggering
            // F; if exactly one new out port of E on A triggers F, its id is returned, otherwise
            // null.
            foreach (IElement port in newFrame.GetParents(oldPort.Type))
            {
                string portECUId = null;
                char portChannelSide = 'Q';
                if (port.GetParents(EElementType.ECU).Count > 0)
                {
                    portECUId = port.GetParents(EElementType.ECU)[0].Id;
                }

                if (port.GetParents(EElementType.FlexRayChannel).Count > 0)
                {
                    portChannelSide = (char)port.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                }

                if (portECUId.Equals(ecuId) && portChannelSide.Equals(channelSide) && !candidatePorts.Contains(port))
                {
                    candidatePorts.Add(port);
                }
            }

            if (candidatePorts.Count != 1)
            {
                return null;
            }

            return candidatePorts[0].Id;
        }

        /// <summary>
        /// Gets the new signal instance.
        /// </summary>
        /// <param name="oldSignalInstance">The old signal instance.</param>
        /// <param name="newFrame">The new frame.</param>
        /// <returns></returns>
        private IElementSuperUser TryGetNewSignalInstance(IElementSuperUser oldSignalInstance, IElementSuperUser newFrame)
        {
            // Matches by FIBEX id among the signal instances of the new frame; a null instance, a
            // null FIBEX id or no match yields null, and the first match wins.
            IElementSuperUser result = null;

            if (oldSignalInstance == null)
            {
                return result;
            }

            string signalInstanceFIBEXId = (string)oldSignalInstance.GetParameter("FibexId").Value;
            if (signalInstanceFIBEXId == null)
            {
                return result;
            }

            foreach (IElement signalInstance in newFrame.GetChildren(EElementType.ECUSignalInstance))
            {
                if (signalInstanceFIBEXId.Equals((string)signalInstance.GetParameter("FibexId").Value))
                {
                    result = (IElementSuperUser)signalInstance;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks the ECU element reference.
        /// </summary>
        /// <param name="HILElement">The HIL element.</param>
        /// <param name="ECUElementId">The ECU element id.</param>
        /// <returns>Returns <see langword="true"/> if the reference is correct, otherwise <see langword="false"/></returns>
        private bool CorrectECUElementReference(IElementSuperUser HILElement, string ECUElementId)
        {
            // check if ECU node element exists
            if (!m_newECUNetworkData.ContainsElement(ECUElementId))
            {
                return false;
            }

            // In single-channel mode existence in the new data is enough.
            if (!m_dualChannel)
            {
                return true;
            }

            IElementSuperUser ecuElement = m_newECUNetworkData.GetElement(ECUElementId);
            // The HIL element's channel comes from its first out port, else its first in port; 'Q'
            // means it has neither and the reference is accepted.
            char channelSide = 'Q';
            // find corresponding file element of ecu file data structure
            if (HILElement.GetParents(EElementType.HILOutPort).Count > 0)
            {
                IElement parentHILOutPort = HILElement.GetParents(EElementType.HILOutPort)[0];
                channelSide = (char)parentHILOutPort.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
            }

            if (channelSide.Equals('Q') && HILElement.GetParents(EElementType.HILInPort).Count > 0)
            {
                IElement parentHILInPort = HILElement.GetParents(EElementType.HILInPort)[0];
                channelSide = (char)parentHILInPort.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
            }

            if (channelSide.Equals('Q'))
            {
                return true;
            }

            // Otherwise the ECU element must hang under an out or in port on the same channel.
            // Example: a HIL frame on B whose ECU frame is now only triggered by ports on channel
            // A is rejected.
            bool valid = false;
            foreach (IElement port in ecuElement.GetParents(EElementType.ECUOutPort))
            {
                if (channelSide.Equals((char)port.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value))
                {
                    valid = true;
                    break;
                }
            }

            if (!valid)
            {
                foreach (IElement port in ecuElement.GetParents(EElementType.ECUInPort))
                {
                    if (channelSide.Equals((char)port.GetParents(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value))
                    {
                        valid = true;
                        break;
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Removes the frames and signals of the specified invalid HIL ports from monitoring and simulation.
        /// </summary>
        private void RemoveInvalidPorts(ICollection<IElementSuperUser> invalidHILPorts)
        {
            // The node id and the supporter are fetched once for all ports.
            string nodeId = m_torneTecNodeData.GetElements(EElementType.ECU)[0].Id;
            IdSPACENodeConfigurationSupporter configurationSupporter = m_configurationManager.GetdSPACENodeConfigurationSupporter();
            foreach (IElementSuperUser invalidHILPort in invalidHILPorts)
            {
                // try to fix task-frame/task-signal references
                FixTaskLPDUReferences(invalidHILPort);

                // remove all signals connected to the invalid HIL ports
                string ECUPortId = ((IElementSuperUser)invalidHILPort.GetParameter("ECUPortRef").Value).Id;
                // The port's IsSimulated flag decides whether its frames and signals leave
                // simulation or monitoring; the delegates bind the matching supporter methods.
                RemoveHILElementMethod removeFrameMethod;
                RemoveHILElementMethod removeSignalMethod;

                if ((bool)invalidHILPort.GetParameter("IsSimulated").Value)
                {
                    removeFrameMethod = new RemoveHILElementMethod(configurationSupporter.RemoveFrameFromSimulation);
                    removeSignalMethod = new RemoveHILElementMethod(configurationSupporter.RemoveSignalFromSimulation);
                }
                else
                {
                    removeFrameMethod = new RemoveHILElementMethod(configurationSupporter.RemoveFrameFromMonitoring);
                    removeSignalMethod = new RemoveHILElementMethod(configurationSupporter.RemoveSignalFromMonitoring);
                }

                // remove frames (that don't have signals any more)
                ICollection<string> affectedFrameIds = new List<string>();
                // Only frames without signal instances are removed as frames. Ids are gathered
                // first and removed in a second loop, so no removal runs while a child list is
                // enumerated.
                foreach (IElement HILFrame in invalidHILPort.GetChildren(EElementType.HILFrame))
                {
                    // if child frame has no child signals, remove it from monitoring/simulation
                    if (HILFrame.GetChildren(EElementType.HILSignalInstance).Count == 0)
                    {
                        affectedFrameIds.Add(HILFrame.Id);
                    }
                }

                foreach (string id in affectedFrameIds)
                {
                    removeFrameMethod(nodeId, id, ECUPortId);
                }

                // remove signals
                ICollection<string> affectedSignalIds = new List<string>();
                // Every signal instance under the port is removed, whichever frame it belongs to.
                foreach (IElement HILSignal in invalidHILPort.GetChildren(EElementType.HILSignalInstance))
                {
                    affectedSignalIds.Add(HILSignal.Id);
                }

                foreach (string id in affectedSignalIds)
                {
                    removeSignalMethod(nodeId, id, ECUPortId);
                }
            }

            // The caller's collection is emptied so the same list can be refilled and passed
            // again; PerformConfigurationDataUpdate and RemoveNotTriggeredElements each call this
            // more than once with one list.
            invalidHILPorts.Clear();
        }

        /// <summary>
        /// Fixes the task-LPDU references.
        /// </summary>
        private void FixTaskLPDUReferences()
        {
            // For every HIL port, each HIL LPDU under the port is registered as a child of each
            // task owning the port unless the task already has it, so repeated runs add nothing.
            foreach (EElementType portType in new EElementType[] { EElementType.HILOutPort, EElementType.HILInPort })
            {
                foreach (IElementSuperUser port in m_torneTecNodeData.GetElements(portType))
                {
                    foreach (IElement task in port.GetParents(EElementType.Task))
                    {
                        foreach (IElement LPDU in port.GetChildren(EElementType.HILLPDU))
                        {
                            if (!task.GetChildren(EElementType.HILLPDU).Contains(LPDU))
                            {
                                ((IElementSuperUser)task).RegisterChild((IElementSuperUser)LPDU);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fixes the task-LPDU references.
        /// </summary>
        private void FixTaskLPDUReferences(IElementSuperUser port)
        {
            // Same repair for a single port; RemoveInvalidPorts calls it before removing the
            // port's frames and signals.
            foreach (IElement task in port.GetParents(EElementType.Task))
            {
                foreach (IElement LPDU in port.GetChildren(EElementType.HILLPDU))
                {
                    if (!task.GetChildren(EElementType.HILLPDU).Contains(LPDU))
                    {
                        ((IElementSuperUser)task).RegisterChild((IElementSuperUser)LPDU);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the not triggered elements.
        /// </summary>
        private void RemoveNotTriggeredElements()
        {
            // removes all HIL ports whose ECU ports do not trigger the corresponding frame or signal instance any more
            ICollection<IElementSuperUser> notTriggeredHILElements = new List<IElementSuperUser>();
            // remember frames and signals just for notification
            ICollection<string> notifiedFrames = new List<string>();
            ICollection<string> notifiedSignals = new List<string>();

            // update all HILFrames
            foreach (IElementSuperUser HILFrame in m_torneTecNodeData.GetElements(EElementType.HILFrame))
            {
                // Both out and in ports of every HIL frame are checked.
                foreach (EElementType portType in new EElementType[] { EElementType.HILOutPort, EElementType.HILInPort })
                {
                    foreach (IElement recentHILPort in HILFrame.GetParents(portType))
                    {
                        // A port stays only if its ECU port in the new data still triggers the
                        // frame named by ECUFrameId; both ids are looked up in the new data.
                        IElementSuperUser frame = m_newECUNetworkData.GetElement((string)HILFrame.GetParameter("ECUFrameId").Value);
                        IElementSuperUser ECUPort = m_newECUNetworkData.GetElement((string)recentHILPort.GetParameter("ECUPortId").Value);
                        if (!ECUPort.GetChildren(EElementType.ECUFrame).Contains((IElement)frame) && !notTriggeredHILElements.Contains((IElementSuperUser)recentHILPort))
                        {
                            notTriggeredHILElements.Add((IElementSuperUser)recentHILPort);
                            // notification
                            string ecuName = (string)ECUPort.GetParents(EElementType.ECU)[0].GetParameter("ShortName").Value;
                            string hilFrameName = (string)frame.GetParameter("ShortName").Value;
                            // Messages are deduplicated by frame name plus ECU name, and the
                            // message id depends on whether the port is an out or an in port.
                            if (!notifiedFrames.Contains(hilFrameName + ecuName))
                            {
                                MessageIDList messageId = recentHILPort.Type == EElementType.HILOutPort ?
                                    MessageIDList.ID_1624 : MessageIDList.ID_1625;

                                m_SendMessage(messageId, MessagePriority.LowPriority, this, hilFrameName, ecuName);

                                notifiedFrames.Add(hilFrameName + ecuName);
                            }
                        }
                    }
                }
            }

            // Frame-level ports are purged before the signal pass, so the signal pass only sees
            // surviving ports; RemoveInvalidPorts empties the list for reuse.
            RemoveInvalidPorts(notTriggeredHILElements);

            foreach (IElementSuperUser HILSignalInstance in m_torneTecNodeData.GetElements(EElementType.HILSignalInstance))
            {
                foreach (EElementType portType in new EElementType[] { EElementType.HILOutPort, EElementType.HILInPort })
                {
                    foreach (IElement recentHILPort in HILSignalInstance.GetParents(portType))
                    {
                        // Same check for signal instances: the ECU port must still trigger the
                        // instance named by ECUSignalInstanceId.
                        IElementSuperUser signalInstance = m_newECUNetworkData.GetElement((string)HILSignalInstance.GetParameter("ECUSignalInstanceId").Value);
                        IElementSuperUser ECUPort = m_newECUNetworkData.GetElement((string)recentHILPort.GetParameter("ECUPortId").Value);
                        if (!ECUPort.GetChildren(EElementType.ECUSignalInstance).Contains((IElement)signalInstance) && !notTriggeredHILElements.Contains((IElementSuperUser)recentHILPort))
                        {
                            notTriggeredHILElements.Add((IElementSuperUser)recentHILPort);
                            // notification
                            string ecuName = (string)ECUPort.GetParents(EElementType.ECU)[0].GetParameter("ShortName").Value;
                            string hilSignalName = (string)
                                ((IElementSuperUser)HILSignalInstance.GetParameter("ECUSignalInstanceRef").Value).GetParents(EElementType.ECUSignal)[0].GetParameter("ShortName").Value;
                            if (!notifiedSignals.Contains(hilSignalName + ecuName))
                            {
                                MessageIDList messageId = recentHILPort.Type == EElementType.HILOutPort ?
                                    MessageIDList.ID_1626 : MessageIDList.ID_1627;

                                m_SendMessage(messageId, MessagePriority.LowPriority, this, hilSignalName, ecuName);
                                notifiedSignals.Add(hilSignalName + ecuName);
                            }
                        }
                    }
                }
            }

            RemoveInvalidPorts(notTriggeredHILElements);
        }

        /// <summary>
        /// Performs the configuration cleanup (necessary for changes of the channel count or name).
        /// </summary>
        private void PerformConfigurationCleanup()
        {
            // if user switches a cluster from dual to single channel mode the channel suffix of the ids is removed
            int channelCountOldStructure = m_oldECUNetworkData.GetElements(EElementType.FlexRayChannel).Count;
            int channelCountNewStructure = m_newECUNetworkData.GetElements(EElementType.FlexRayChannel).Count;
            // Runs before UpdateDataStructures, so the old data still holds the previous channel
            // count. Dual to single: the node channel whose name differs from the remaining one is
            // deleted, and the last character, the channel letter, is stripped from every HIL
            // LPDU, frame, signal and signal instance id; 'F12A' becomes 'F12'.
            if (channelCountOldStructure > channelCountNewStructure)
            {
                // The name of the single channel left in the new data decides which node channel
                // stays.
                char sideNewDS = (char)m_newECUNetworkData.GetElements(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                // select the channel to remove --> the one that has different channel name
                string channelIdToRemove = null;
                foreach (IElementSuperUser channel in this.m_torneTecNodeData.GetElements(EElementType.FlexRayChannel))
                {
                    if (!sideNewDS.Equals((char)channel.GetParameter("FlexRayChannelName").Value))
                    {
                        channelIdToRemove = channel.Id;
                        break;
                    }
                }

                if (channelIdToRemove != null)
                {
                    m_torneTecNodeData.DeleteElement(channelIdToRemove);
                }

                // The supporter's IsDualChannelCluster is set to false; the m_dualChannel field
                // keeps its earlier value.
                this.CfgSupporterExtended.IsDualChannelCluster = false;
                // modify all LPDU ids
                foreach (IElementSuperUser element in m_torneTecNodeData.GetElements(EElementType.HILLPDU))
                {
                    string newId = element.Id.Remove(element.Id.Length - 1);
                    ((DataStructure)m_torneTecNodeData).ChangeElementId(element.Id, newId);
                }

                // modify all Frame ids
                foreach (IElementSuperUser element in m_torneTecNodeData.GetElements(EElementType.HILFrame))
                {
                    string newId = element.Id.Remove(element.Id.Length - 1);
                    ((DataStructure)m_torneTecNodeData).ChangeElementId(element.Id, newId);
                }

                // modify all Signal ids
                foreach (IElementSuperUser element in m_torneTecNodeData.GetElements(EElementType.HILSignal))
                {
                    string newId = element.Id.Remove(element.Id.Length - 1);
                    ((DataStructure)m_torneTecNodeData).ChangeElementId(element.Id, newId);
                }

                // modify all SignalInstance ids
                foreach (IElementSuperUser element in m_torneTecNodeData.GetElements(EElementType.HILSignalInstance))
                {
                    string newId = element.Id.Remove(element.Id.Length - 1);
                    ((DataStructure)m_torneTecNodeData).ChangeElementId(element.Id, newId);
                }
            }

            // if user switches a cluster from single to dual channel mode the second channel is created and the
            // ids get the name of the recent channel as suffix
            else if (channelCountOldStructure < channelCountNewStructure)
            {
                // Single to dual: the new file's other channel is cloned into the node with all
                // its parameters, then every HIL id gets the old channel's letter appended.
                // Example: old channel A, frame 'F12' becomes 'F12A'.
                char sideOldDS = (char)m_oldECUNetworkData.GetElements(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                foreach (IElementSuperUser channel in m_newECUNetworkData.GetElements(EElementType.FlexRayChannel))
                {
                    IElement channelIsh = (IElement)channel;
                    if (!((char)channelIsh.GetParameter("FlexRayChannelName").Value).Equals(sideOldDS))
                    {
                        // create second channel
                        IElementSuperUser sClonedChannel = this.m_torneTecNodeData.CreateElement(channelIsh.Id, EElementType.FlexRayChannel);
                        foreach (IParameter parameter in channelIsh.GetParameters().Values)
                        {
                            sClonedChannel.GetParameter(parameter.Id).Value = parameter.Value;
                        }

                        // The clone is connected under the node's first cluster and the supporter
                        // is switched to dual-channel mode.
                        this.m_torneTecNodeData.ConnectElements(this.m_torneTecNodeData.GetElements(EElementType.Cluster)[0].Id, sClonedChannel.Id);
                        this.CfgSupporterExtended.IsDualChannelCluster = true;
                        break;
                    }
                }

                foreach (IElementSuperUser HILLPDU in this.m_torneTecNodeData.GetElements(EElementType.HILLPDU))
                {
                    string newId = HILLPDU.Id.Insert(HILLPDU.Id.Length, sideOldDS.ToString());
                    ((DataStructure)this.m_torneTecNodeData).ChangeElementId(HILLPDU.Id, newId);
                }

                foreach (IElementSuperUser HILFrame in this.m_torneTecNodeData.GetElements(EElementType.HILFrame))
                {
                    string newId = HILFrame.Id.Insert(HILFrame.Id.Length, sideOldDS.ToString());
                    ((DataStructure)this.m_torneTecNodeData).ChangeElementId(HILFrame.Id, newId);
                }

                foreach (IElementSuperUser HILSignal in this.m_torneTecNodeData.GetElements(EElementType.HILSignal))
                {
                    string newId = HILSignal.Id.Insert(HILSignal.Id.Length, sideOldDS.ToString());
                    ((DataStructure)this.m_torneTecNodeData).ChangeElementId(HILSignal.Id, newId);
                }

                foreach (IElementSuperUser HILSignalInstance in this.m_torneTecNodeData.GetElements(EElementType.HILSignalInstance))
                {
                    string newId = HILSignalInstance.Id.Insert(HILSignalInstance.Id.Length, sideOldDS.ToString());
                    ((DataStructure)this.m_torneTecNodeData).ChangeElementId(HILSignalInstance.Id, newId);
                }
            }
            else if (channelCountOldStructure == 1 && channelCountNewStructure == 1)
            {
                // channel name has probably changed
                char sideOldDS = (char)m_oldECUNetworkData.GetElements(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                // Same single channel under a new name: the node channel is deleted and recreated
                // from the new file's channel so its parameters are reset, while HIL ids stay
                // unchanged.
                char sideNewDS = (char)m_newECUNetworkData.GetElements(EElementType.FlexRayChannel)[0].GetParameter("FlexRayChannelName").Value;
                if (!sideOldDS.Equals(sideNewDS))
                {
                    // remove old channel and create a new one to reset all properties
                    string channelIdOldName = this.m_torneTecNodeData.GetElements(EElementType.FlexRayChannel)[0].Id;
                    this.m_torneTecNodeData.DeleteElement(channelIdOldName);

                    // create new channel
                    IElementSuperUser channelNew = this.m_newECUNetworkData.GetElements(EElementType.FlexRayChannel)[0];
                    IElementSuperUser sClonedChannel = this.m_torneTecNodeData.CreateElement(channelNew.Id, EElementType.FlexRayChannel);
                    foreach (IParameter parameter in channelNew.GetParameters().Values)
                    {
                        sClonedChannel.GetParameter(parameter.Id).Value = parameter.Value;
                    }

                    this.m_torneTecNodeData.ConnectElements(this.m_torneTecNodeData.GetElements(EElementType.Cluster)[0].Id, sClonedChannel.Id);
                }
            }

            // remove HIL signals without HIL signal instances
            ICollection<string> emptyHILSignalIds = new List<string>();
            // HIL signals left without signal instances are deleted; ids are collected first so no
            // deletion runs during the enumeration.
            foreach (IElementSuperUser HILSignal in m_torneTecNodeData.GetElements(EElementType.HILSignal))
            {
                if (HILSignal.GetChildren(EElementType.HILSignalInstance).Count == 0)
                {
                    emptyHILSignalIds.Add(HILSignal.Id);
                }
            }

            foreach (string id in emptyHILSignalIds)
            {
                m_torneTecNodeData.DeleteElement(id);
            }
        }

        /// <summary>
        /// Restores the references to related elements for multi-channel, which might have been invalidated by the update.
        /// </summary>
        private void RestoreRelatedElementReferences()
        {
            // Channel pairings are only rebuilt in dual-channel mode.
            if (!this.m_dualChannel)
            {
                return;
            }

            // map all HIL frames to their corresponding ECU node frames
            IDictionary<IElementSuperUser, IList<IElementSuperUser>> frameMap = new Dictionary<IElementSuperUser, IList<IElementSuperUser>>(m_newECUNetworkData.GetElements(EElementType.ECUFrame).Count);
            // Groups HIL elements by the ECU element they reference; the switches below accept one
            // or two members per group.
            foreach (IElementSuperUser hILFrame in m_torneTecNodeData.GetElements(EElementType.HILFrame))
            {
                IElementSuperUser ECUFrame = (IElementSuperUser)hILFrame.GetParameter("ECUFrameRef").Value;
                // HIL elements without a reference are not grouped and keep their partner values.
                if (ECUFrame != null)
                {
                    if (!frameMap.ContainsKey(ECUFrame))
                    {
                        frameMap.Add(ECUFrame, new List<IElementSuperUser>(2));
                    }

                    if (!frameMap[ECUFrame].Contains(hILFrame))
                    {
                        frameMap[ECUFrame].Add(hILFrame);
                    }
                }
            }

            // map all LPDUs to their corresponding ECU node LPDU objects
            IDictionary<IElementSuperUser, IList<IElementSuperUser>> LPDUMap = new Dictionary<IElementSuperUser, IList<IElementSuperUser>>(m_newECUNetworkData.GetElements(EElementType.ECULPDU).Count);
            foreach (IElementSuperUser hILLPDU in m_torneTecNodeData.GetElements(EElementType.HILLPDU))
            {
                IElementSuperUser ECULPDU = (IElementSuperUser)hILLPDU.GetParameter("ECULPDURef").Value;
                if (ECULPDU != null)
                {
                    if (!LPDUMap.ContainsKey(ECULPDU))
                    {
                        LPDUMap.Add(ECULPDU, new List<IElementSuperUser>(2));
                    }

                    if (!LPDUMap[ECULPDU].Contains(hILLPDU))
                    {
                        LPDUMap[ECULPDU].Add(hILLPDU);
                    }
                }
            }

            // map all signal instances to their corresponding ECU node signal instances
            IDictionary<IElementSuperUser, IList<IElementSuperUser>> signalInstanceMap = new Dictionary<IElementSuperUser, IList<IElementSuperUser>>(m_newECUNetworkData.GetElements(EElementType.ECUSignalInstance).Count);
            foreach (IElementSuperUser hILSignalInstance in m_torneTecNodeData.GetElements(EElementType.HILSignalInstance))
            {
                IElementSuperUser ECUSignalInstance = (IElementSuperUser)hILSignalInstance.GetParameter("ECUSignalInstanceRef").Value;
                if (ECUSignalInstance != null)
                {
                    if (!signalInstanceMap.ContainsKey(ECUSignalInstance))
                    {
                        signalInstanceMap.Add(ECUSignalInstance, new List<IElementSuperUser>(2));
                    }

                    if (!signalInstanceMap[ECUSignalInstance].Contains(hILSignalInstance))
                    {
                        signalInstanceMap[ECUSignalInstance].Add(hILSignalInstance);
                    }
                }
            }

            // map all signals to their corresponding ECU node signals
            IDictionary<IElementSuperUser, IList<IElementSuperUser>> signalMap = new Dictionary<IElementSuperUser, IList<IElementSuperUser>>(m_newECUNetworkData.GetElements(EElementType.ECUSignal).Count);
            foreach (IElementSuperUser HILSignal in m_torneTecNodeData.GetElements(EElementType.HILSignal))
            {
                IElementSuperUser ECUSignal = (IElementSuperUser)HILSignal.GetParameter("ECUSignalRef").Value;
                if (ECUSignal != null)
                {
                    if (!signalMap.ContainsKey(ECUSignal))
                    {
                        signalMap.Add(ECUSignal, new List<IElementSuperUser>(2));
                    }

                    if (!signalMap[ECUSignal].Contains(HILSignal))
                    {
                        signalMap[ECUSignal].Add(HILSignal);
                    }
                }
            }

            // restore LPDU references
            foreach (IElementSuperUser ECULPDU in LPDUMap.Keys)
            {
                // A single HIL LPDU for an ECU LPDU loses its partner, two are linked to each
                // other, and more throw ElementsAlreadyConnectedException; frames and HIL signals
                // follow the same rule below.
                int count = LPDUMap[ECULPDU].Count;
                switch (count)
                {
                    case 1:
                        {
                            LPDUMap[ECULPDU][0].GetParameter("RelatedHILLPDUOnTheSecondChannel").Value = null;
                            break;
                        }

                    case 2:
                        {
                            LPDUMap[ECULPDU][0].GetParameter("RelatedHILLPDUOnTheSecondChannel").Value = LPDUMap[ECULPDU][1];
                            LPDUMap[ECULPDU][1].GetParameter("RelatedHILLPDUOnTheSecondChannel").Value = LPDUMap[ECULPDU][0];
                            break;
                        }

                    default:
                        {
                            throw new ElementsAlreadyConnectedException();
                        }
                }
            }

            // restore frame references
            foreach (IElementSuperUser ECUFrame in frameMap.Keys)
            {
                int count = frameMap[ECUFrame].Count;
                switch (count)
                {
                    case 1:
                        {
                            // A frame without partner also clears the partner links of its signal
                            // instances and of its out and in ports.
                            frameMap[ECUFrame][0].GetParameter("RelatedHILFrameOnTheSecondChannel").Value = null;
                            // delete signal references
                            foreach (IElement HILSignalInstance in frameMap[ECUFrame][0].GetChildren(EElementType.HILSignalInstance))
                            {
                                HILSignalInstance.GetParameter("RelatedHILSignalInstanceOnTheSecondChannel").Value = null;
                            }
                            // delete port references
                            foreach (IElement HILOutPort in frameMap[ECUFrame][0].GetParents(EElementType.HILOutPort))
                            {
                                HILOutPort.GetParameter("RelatedHILOutPortOnTheSecondChannel").Value = null;
                            }

                            foreach (IElement HILInPort in frameMap[ECUFrame][0].GetParents(EElementType.HILInPort))
                            {
                                HILInPort.GetParameter("RelatedHILInPortOnTheSecondChannel").Value = null;
                            }

                            break;
                        }

                    case 2:
                        {
                            frameMap[ECUFrame][0].GetParameter("RelatedHILFrameOnTheSecondChannel").Value = frameMap[ECUFrame][1];
                            frameMap[ECUFrame][1].GetParameter("RelatedHILFrameOnTheSecondChannel").Value = frameMap[ECUFrame][0];
                            break;
                        }

                    default:
                        {
                            throw new ElementsAlreadyConnectedException();
                        }
                }
            }

            // restore signal instance and port references
            foreach (IElementSuperUser ECUSignalInstance in signalInstanceMap.Keys)
            {
                int count = signalInstanceMap[ECUSignalInstance].Count;
                // Signal instances are only paired when exactly two exist; other counts leave them
                // untouched here and never throw. For each port of the first instance the
                // supporter sets the related port on the other channel.
                if (count == 2)
                {
                    signalInstanceMap[ECUSignalInstance][0].GetParameter("RelatedHILSignalInstanceOnTheSecondChannel").Value = signalInstanceMap[ECUSignalInstance][1];
                    signalInstanceMap[ECUSignalInstance][1].GetParameter("RelatedHILSignalInstanceOnTheSecondChannel").Value = signalInstanceMap[ECUSignalInstance][0];
                    IElementSuperUser portFiller = signalInstanceMap[ECUSignalInstance][0];
                    IdSPACENodeConfigurationSupporterExtended cfgSupport = this.m_configurationManager.GetdSPACENodeConfigurationSupporter() as IdSPACENodeConfigurationSupporterExtended;
                    foreach (EElementType type in new EElementType[] { EElementType.HILOutPort, EElementType.HILInPort })
                    {
                        foreach (IElement HILPort in portFiller.GetParents(type))
                        {
                            IElementSuperUser HILPortSuperUser = (IElementSuperUser)HILPort;
                            cfgSupport.SetRelatedPortOnTheSecondChannel(HILPortSuperUser, portFiller, "RelatedHILSignalInstanceOnTheSecondChannel");
                        }
                    }
                }
            }

            // restore HIL-signal references
            foreach (IElementSuperUser ECUSignal in signalMap.Keys)
            {
                int count = signalMap[ECUSignal].Count;
                switch (count)
                {
                    case 1:
                        {
                            signalMap[ECUSignal][0].GetParameter("RelatedHILSignalOnTheSecondChannel").Value = null;
                            break;
                        }

                    case 2:
                        {
                            signalMap[ECUSignal][0].GetParameter("RelatedHILSignalOnTheSecondChannel").Value = signalMap[ECUSignal][1];
                            signalMap[ECUSignal][1].GetParameter("RelatedHILSignalOnTheSecondChannel").Value = signalMap[ECUSignal][0];
                            break;
                        }

                    default:
                        {
                            throw new ElementsAlreadyConnectedException();
                        }
                }
            }
        }

        /// <summary>
        /// Reconfigures updated properties of elements which are merely defined by parameter values on which the properties depend.
        /// </summary>
        private void ReconfigureElementProperties()
        {
            // Each step lets the supporter re-derive a parameter's configurable state from the
            // updated cluster data and keeps the user's value where the option is still
            // configurable; names are refreshed last.
            this.ReconfigureAliveCounterProperty();
            this.ReconfigureKeyFrameTypeProperty();
            this.ReconfigureIgnoreUpdateBitProperty();
            this.ReconfigureCommonTXBufferModeProperty();
            this.UpdateNamedElementProperties();
        }

        private void ReconfigureAliveCounterProperty()
        {
            foreach (IElementSuperUser port in m_torneTecNodeData.GetElements(EElementType.HILOutPort))
            {
                // The user's alive-counter flag and its start, stop and increment values are saved
                // before the supporter reconfigures the port, and written back only if the option
                // was configurable before and still is afterwards.
                bool isConfigurable = port.GetParameter("IsUsedAsAliveCounter").Configurable;
                bool isAliveCounter = false;
                object oldStart = null;
                object oldStop = null;
                object oldIncrement = null;
                if (isConfigurable)
                {
                    isAliveCounter = (bool)port.GetParameter("IsUsedAsAliveCounter").Value;
                }

                if (isAliveCounter)
                {
                    oldStart = port.GetParameter("AliveCounterStart").Value;
                    oldStop = port.GetParameter("AliveCounterStop").Value;
                    oldIncrement = port.GetParameter("AliveCounterIncrement").Value;
                }
                this.CfgSupporterExtended.ConfigureAliveCounterProperty(port.Id);
                if (isConfigurable && port.GetParameter("IsUsedAsAliveCounter").Configurable)
                {
                    port.GetParameter("IsUsedAsAliveCounter").Value = isAliveCounter;
                    this.CfgSupporterExtended.SetAliveCounterProperty(port.Id);
                    if (isAliveCounter)
                    {
                        port.GetParameter("AliveCounterStart").Value = oldStart;
                        port.GetParameter("AliveCounterStop").Value = oldStop;
                        port.GetParameter("AliveCounterIncrement").Value = oldIncrement;
                    }
                }
            }
        }

        private void ReconfigureKeyFrameTypeProperty()
        {
            // Each HIL frame is reconfigured from its referenced ECU frame, each HIL LPDU from the
            // ECU frame of its first child HIL frame; elements without such a reference are
            // skipped.
            foreach (IElementSuperUser frame in m_torneTecNodeData.GetElements(EElementType.HILFrame))
            {
                IElementSuperUser ecuFrame = (IElementSuperUser)frame.GetParameter("ECUFrameRef").Value;
                if (ecuFrame != null)
                {
                    this.CfgSupporterExtended.ConfigureFlexRayPDUType(ecuFrame, frame);
                }
            }

            foreach (IElementSuperUser LPDU in m_torneTecNodeData.GetElements(EElementType.HILLPDU))
            {
                if (LPDU.GetChildren(EElementType.HILFrame).Count >= 1)
                {
                    IElementSuperUser ecuFrame = (IElementSuperUser)((IElementSuperUser)LPDU.GetChildren(EElementType.HILFrame)[0]).GetParameter("ECUFrameRef").Value;
                    if (ecuFrame != null)
                    {
                        this.CfgSupporterExtended.ConfigureFlexRayPDUType(ecuFrame, LPDU);
                    }
                }
            }
        }

        /// <summary>
        /// Reconfigures the ignore update bit flag.
        /// </summary>
        private void ReconfigureIgnoreUpdateBitProperty()
        {
            foreach (IElementSuperUser HILFrameIsh in m_torneTecNodeData.GetElements(EElementType.HILFrame))
            {
                IElement HILFrame = (IElement)HILFrameIsh;
                // A non-configurable IgnoreUpdateBit is passed to the supporter as true, otherwise
                // the user's value.
                bool isConfigurableIUB = HILFrame.GetParameter("IgnoreUpdateBit").Configurable;
                bool ignoreUpdateBit = true;
                if (isConfigurableIUB)
                {
                    ignoreUpdateBit = (bool)HILFrame.GetParameter("IgnoreUpdateBit").Value;
                }
                this.CfgSupporterExtended.SetIgnoreUpdateBitParameter(HILFrame, ignoreUpdateBit);
                // The configurable state after the supporter call is copied to
                // GenerateTRCPDUUpdateBitVariables on every port of the frame.
                bool newConfigurableStatusIUB = HILFrame.GetParameter("IgnoreUpdateBit").Configurable;
                foreach (IList<IElement> parentPorts in new IList<IElement>[] { HILFrame.GetParents(EElementType.HILOutPort), HILFrame.GetParents(EElementType.HILInPort) })
                {
                    foreach (IElement port in parentPorts)
                    {
                        // GenerateTRCPDUUpdateBitVariables has same configurable state as IgnoreUpdateBit
                        port.GetParameter("GenerateTRCPDUUpdateBitVariables").Configurable = newConfigurableStatusIUB;
                    }
                }

                // isMasterFrame is false exactly when FlexRayKeyFrameType is
                // MasterSlotHasKeySlotIndicator, so below InitSLModelStartHWEnable becomes
                // configurable only for that key frame type.
                bool isMasterFrame = !((EFlexRayKeySlotType)HILFrame.GetParameter("FlexRayKeyFrameType").Value == EFlexRayKeySlotType.MasterSlotHasKeySlotIndicator);
                bool isConfigurableInitSLModelStartHW = HILFrame.GetParameter("InitSLModelStartHWEnable").Configurable;
                // Both start options default to true when not configurable, so frames that gain
                // the options start with them enabled.
                bool InitSLModelStartHW = true;
                if (isConfigurableInitSLModelStartHW)
                {
                    InitSLModelStartHW = (bool)HILFrame.GetParameter("InitSLModelStartHWEnable").Value;
                }

                bool isConfigurableInitSLModelStartSW = HILFrame.GetParameter("InitSLModelStartSWEnable").Configurable;
                bool InitSLModelStartSW = true;
                if (isConfigurableInitSLModelStartSW)
                {
                    InitSLModelStartSW = (bool)HILFrame.GetParameter("InitSLModelStartSWEnable").Value;
                }

                IElementSuperUser ECUFrame = (IElementSuperUser)HILFrame.GetParameter("ECUFrameRef").Value;
                if (ECUFrame != null)
                {
                    EFrameTriggeringType triggeringType = (EFrameTriggeringType)ECUFrame.GetParameter("FrameTriggeringType").Value;
                    // For Coldstart_MultipleSlots the triggering type of the second channel
                    // decides.
                    if (triggeringType == EFrameTriggeringType.Coldstart_MultipleSlots)
                    {
                        // take triggering type of second channel
                        triggeringType = (EFrameTriggeringType)ECUFrame.GetParameter("FrameTriggeringTypeCh2").Value;
                    }

                    // Coldstart and Coldstart_AllSlot frames keep the start options with the saved
                    // values; all other triggering types lock them and set them to null. Frames
                    // without ECUFrameRef keep their current state.
                    if (triggeringType == EFrameTriggeringType.Coldstart || triggeringType == EFrameTriggeringType.Coldstart_AllSlot)
                    {
                        HILFrame.GetParameter("InitSLModelStartHWEnable").Configurable = !isMasterFrame;
                        HILFrame.GetParameter("InitSLModelStartSWEnable").Configurable = true;
                        HILFrame.GetParameter("InitSLModelStartHWEnable").Value = InitSLModelStartHW;
                        HILFrame.GetParameter("InitSLModelStartSWEnable").Value = InitSLModelStartSW;
                    }
                    else
                    {
                        HILFrame.GetParameter("InitSLModelStartHWEnable").Configurable = false;
                        HILFrame.GetParameter("InitSLModelStartSWEnable").Configurable = false;
                        HILFrame.GetParameter("InitSLModelStartHWEnable").Value = null;
                        HILFrame.GetParameter("InitSLModelStartSWEnable").Value = null;
                    }
                }
            }
        }

        private void ReconfigureCommonTXBufferModeProperty()
        {
            foreach (IElementSuperUser LPDU in m_torneTecNodeData.GetElements(EElementType.HILLPDU))
            {
                // Same save-and-restore pattern: the user's CommonTXBufferMode survives only if it
                // was configurable both before and after the supporter reconfigures it from the
                // referenced ECU LPDU; a non-configurable value counts as false.
                bool commonTXBufferModeConfigurable = LPDU.GetParameter("CommonTXBufferMode").Configurable;
                bool commonTXBufferMode = false;
                if (commonTXBufferModeConfigurable)
                {
                    commonTXBufferMode = (bool)LPDU.GetParameter("CommonTXBufferMode").Value;
                }

                IElement ECULPDU = (IElement)LPDU.GetParameter("ECULPDURef").Value;
                this.CfgSupporterExtended.ConfigureLPDUCommonBufferMode(ECULPDU, (IElement)LPDU);
                if (commonTXBufferModeConfigurable && LPDU.GetParameter("CommonTXBufferMode").Configurable)
                {
                    LPDU.GetParameter("CommonTXBufferMode").Value = commonTXBufferMode;
                }
            }
        }

        private void SelectPendingElementsForSimulation()
        {
            ICollection<string> notifiedSignals = new List<string>();

            string nodeId = m_torneTecNodeData.GetElements(EElementType.ECU)[0].Id;
            // Entries whose signal instance no longer exists in the new data are skipped without a
            // message. Each remaining instance is reported once per FIBEX id, then assigned to
            // simulation for every recorded ECU port that still exists and still triggers it.
            foreach (string signalInstanceId in m_SignalInstancesToBeSimulated.Keys)
            {
                if (m_newECUNetworkData.ContainsElement(signalInstanceId))
                {
                    IElementSuperUser signalInstance = m_newECUNetworkData.GetElement(signalInstanceId);
                    string signalInstanceFIBEXId = (string)signalInstance.GetParameter("FibexId").Value;
                    IElement ECUSignal = signalInstance.GetParents(EElementType.ECUSignal)[0];
                    IElement ECUFrame = signalInstance.GetParents(EElementType.ECUFrame)[0];
                    if (!notifiedSignals.Contains(signalInstanceFIBEXId))
                    {
                        // The message names the ECU signal and the ECU frame of the new instance.
                        m_SendMessage(MessageIDList.ID_1620, MessagePriority.LowPriority, this, (string)ECUSignal.GetParameter("ShortName").Value, (string)ECUFrame.GetParameter("ShortName").Value);
                        notifiedSignals.Add(signalInstanceFIBEXId);
                    }

                    foreach (string ecuPortId in m_SignalInstancesToBeSimulated[signalInstanceId])
                    {
                        // ensure the ECU port still triggers the signal instance
                        if (m_newECUNetworkData.ContainsElement(ecuPortId))
                        {
                            bool selectPortForSimulation = false;
                            IElement ECUPortOO = (IElement)m_newECUNetworkData.GetElement(ecuPortId);
                            IElement signalInstanceOO = (IElement)m_newECUNetworkData.GetElement(signalInstanceId);
                            // Membership is tested on the new data's port, so a port that no
                            // longer triggers the instance is skipped.
                            if (ECUPortOO.GetChildren(EElementType.ECUSignalInstance).Contains(signalInstanceOO))
                            {
                                selectPortForSimulation = true;
                            }

                            if (selectPortForSimulation)
                            {
                                m_configurationManager.GetdSPACENodeConfigurationSupporter().AssignSignalToSimulation(nodeId, signalInstanceId, ecuPortId);
                            }
                        }
                    }
                }
            }

            // Cleared so no entries remain for the next update.
            m_SignalInstancesToBeSimulated.Clear();
        }

        /// <summary>
        /// Adds the HIL out ports transmitting frames of a task to the task if they are not assigned to it yet.
        /// </summary>
        private void AddMissingSignalsToTasks()
        {
            // Tasks without out ports are skipped. For each frame of a task, out ports of that
            // frame missing from the task get their first signal instance assigned; ports without
            // signal instances are left out.
            foreach (IElementSuperUser task in m_torneTecNodeData.GetElements(EElementType.Task))
            {
                IList<IElement> taskOutPorts = task.GetChildren(EElementType.HILOutPort);

                if (taskOutPorts.Count == 0)
                {
                    continue;
                }

                string parentTaskId = null;
                // A task inside a task group receives the assignment through the group's id.
                if (task.GetParents(EElementType.TaskGroup).Count > 0)
                {
                    parentTaskId = task.GetParents(EElementType.TaskGroup)[0].Id;
                }

                foreach (IElement HILFrame in task.GetChildren(EElementType.HILFrame))
                {
                    foreach (IElement HILPort in HILFrame.GetParents(EElementType.HILOutPort))
                    {
                        if (!taskOutPorts.Contains(HILPort))
                        {
                            IElement signalInstance = null;
                            if (HILPort.GetChildren(EElementType.HILSignalInstance).Count > 0)
                            {
                                signalInstance = HILPort.GetChildren(EElementType.HILSignalInstance)[0];
                            }

                            if (signalInstance != null)
                            {
                                if (parentTaskId == null)
                                {
                                    m_configurationManager.GetdSPACENodeConfigurationSupporter().AssignSignalToTask(task.Id, signalInstance.Id, HILPort.Id);
                                }
                                else
                                {
                                    m_configurationManager.GetdSPACENodeConfigurationSupporter().AssignSignalToTask(parentTaskId, signalInstance.Id, HILPort.Id);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void UpdateNamedElementProperties()
        {
            // The configuration manager's ECU network structure, which UpdateDataStructures has
            // already filled with the new data when this runs.
            IDataStructure ECUNetworkData = m_configurationManager.GetECUNetworkData();

            // element types holding name and description properties with backward references
            EElementType[] elementTypes = new EElementType[] { EElementType.Cluster, EElementType.FlexRayChannel, EElementType.HILFrame, EElementType.HILSignal, EElementType.HILLPDU };
            for (int i = 0; i < elementTypes.Length; i++)
            {
                EElementType type = elementTypes[i];
                foreach (IElementSuperUser element in this.m_torneTecNodeData.GetElements(type))
                {
                    IElement elementim = (IElement)element;
                    IElement ECUElement = this.GetReferencedFileElement(elementim, ECUNetworkData);

                    // Only non-null values are copied, so a missing value in the file keeps the
                    // node's current text; ShortName is copied for all listed types, descriptions
                    // and long names only for cluster and channel.
                    if (ECUElement != null)
                    {
                        IDictionary<string, IParameter> HILElementParameters = elementim.GetParameters();
                        IDictionary<string, IParameter> ECUElementParameters = ECUElement.GetParameters();
                        string value = (string)ECUElementParameters["ShortName"].Value;
                        if (value != null)
                        {
                            HILElementParameters["ShortName"].Value = value.Clone();
                        }

                        if (type == EElementType.Cluster || type == EElementType.FlexRayChannel)
                        {
                            string[] parameterNames = new string[] { "DescriptionDe", "DescriptionEn", "LongNameDe", "LongNameEn" };
                            for (int x = 0; x < parameterNames.Length; x++)
                            {
                                string parameter = parameterNames[x];
                                value = (string)ECUElementParameters[parameter].Value;
                                if (value != null)
                                {
                                    HILElementParameters[parameter].Value = value.Clone();
                                }
                            }
                        }
                    }
                }
            }
        }

        private IElement GetReferencedFileElement(IElement configurationElement, IDataStructure fileDataStructure)
        {
            IElement result = null;

            // Cluster maps to the file's first cluster and channels by equal id; HIL frames,
            // signals and LPDUs use their reference parameter, and any other type yields null.
            switch (configurationElement.Type)
            {
                case EElementType.Cluster:
                    {
                        result = fileDataStructure.GetElements(EElementType.Cluster)[0];
                        break;
                    }

                case EElementType.FlexRayChannel:
                    {
                        result = fileDataStructure.GetElement(configurationElement.Id);
                        break;
                    }

                case EElementType.HILFrame:
                    {
                        result = (IElement)configurationElement.GetParameter("ECUFrameRef").Value;
                        break;
                    }

                case EElementType.HILSignal:
                    {
                        result = (IElement)configurationElement.GetParameter("ECUSignalRef").Value;
                        break;
                    }

                case EElementType.HILLPDU:
                    {
                        result = (IElement)configurationElement.GetParameter("ECULPDURef").Value;
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Deep copies the data structure.
        /// </summary>
        /// <param name="dataStructure">The data structure.</param>
        /// <returns></returns>
        private IDataStructureSuperUser DeepCopyDataStructure(IDataStructureSuperUser dataStructure)
        {
            // Deep copy by a binary serialization round trip in memory, so the structure and
            // everything it references must be serializable; RebuildStructureAndUpdate runs on the
            // copy before it is returned.
            using (MemoryStream stream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, dataStructure);
                stream.Position = 0;
                IDataStructureSuperUser copy = ((IDataStructureSuperUser)(formatter.Deserialize(stream)));
                copy.RebuildStructureAndUpdate();

                return copy;
            }
        }

        /// <summary>
        /// Removes the element with a specified id from a collection of elements.
        /// </summary>
        /// <param name="elementCollection">The element collection.</param>
        /// <param name="id">The element id.</param>
        private void RemoveElementWithId(ICollection<IElementSuperUser> elementCollection, string id)
        {
            // Removes only the first element with the id and does nothing when none matches; the
            // search ends before Remove is called, so the collection is not changed during
            // enumeration.
            IElementSuperUser elementToRemove = null;
            foreach (IElementSuperUser element in elementCollection)
            {
                if (element.Id.Equals(id))
                {
                    elementToRemove = element;
                    break;
                }
            }

            if (elementToRemove != null)
            {
                elementCollection.Remove(elementToRemove);
            }
        }

        /// <summary>
        /// Gets the element with the specified id from a collection of elements.
        /// </summary>
        /// <param name="elementCollection">The element collection.</param>
        /// <param name="id">The element id.</param>
        /// <returns></returns>
        private IElementSuperUser GetElementWithId(ICollection<IElementSuperUser> elementCollection, string id)
        {
            // Linear search returning the first element with the id, or null.
            IElementSuperUser result = null;
            foreach (IElementSuperUser element in elementCollection)
            {
                if (element.Id.Equals(id))
                {
                    result = element;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks if the new cluster is compliant with the recent one. If not the update is cancelled.
        /// </summary>
        /// <param name="oldCluster">The recent cluster.</param>
        /// <param name="newCluster">The update cluster.</param>
        /// <returns>Returns <see langword="true"/> if the cluster is compliant otherwise <see langword="false"/></returns>
        private bool ClustersAreCompliant(IElementSuperUser oldCluster, IElementSuperUser newCluster)
        {
            // if one of the file elements is missing, the configuration and the file don't match -> update invalid
            if ((oldCluster == null) ^ (newCluster == null))
            {
                // Exactly one missing cluster is a mismatch.
                return false;
            }

            // Each timing parameter must match exactly: Speed, gdCycle, gdSampleClockPeriod and
            // gdMacrotick are compared as doubles, slot counts, durations and payload length as
            // uint; the first mismatch returns false.
            IDictionary<string, IParameter> oldParameters = oldCluster.GetParameters();
            IDictionary<string, IParameter> newParameters = newCluster.GetParameters();
            // to be compliant the cluster's speed must be unchanged
            if ((double)oldParameters["Speed"].Value != (double)newParameters["Speed"].Value)
            {
                return false;
            }

            // to be compliant, cycle duration must be unchanged
            if ((double)oldParameters["gdCycle"].Value != (double)newParameters["gdCycle"].Value)
            {
                return false;
            }

            // to be compliant sample clock period must be unchanged
            if ((double)oldParameters["gdSampleClockPeriod"].Value != (double)newParameters["gdSampleClockPeriod"].Value)
            {
                return false;
            }

            // to be compliant minislot duration must be unchanged
            if ((uint)oldParameters["gdMinislot"].Value != (uint)newParameters["gdMinislot"].Value)
            {
                return false;
            }

            // to be compliant the static slot durations must be unchanged
            if ((uint)oldParameters["gdStaticSlot"].Value != (uint)newParameters["gdStaticSlot"].Value)
            {
                return false;
            }

            // to be compliant the number of minislot must be unchanged
            if ((uint)oldParameters["gNumberOfMinislots"].Value != (uint)newParameters["gNumberOfMinislots"].Value)
            {
                return false;
            }

            // to be compliant the number of static slots must be unchanged
            if ((uint)oldParameters["gNumberOfStaticSlots"].Value != (uint)newParameters["gNumberOfStaticSlots"].Value)
            {
                return false;
            }

            // to be compliant the static payload length must be unchanged
            if ((uint)oldParameters["gPayloadLengthStatic"].Value != (uint)newParameters["gPayloadLengthStatic"].Value)
            {
                return false;
            }

            // to be compliant the macro tick duration must be unchanged
            if ((double)oldParameters["gdMacrotick"].Value != (double)newParameters["gdMacrotick"].Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if the file formats and versions used in the recent and the new data structure
        /// are equal or at least compatible.
        /// </summary>
        /// <returns></returns>
        private bool FileVersionsAreCompliant()
        {
            // Format and version are read from the root elements of both structures; AUTOSAR
            // versions are cut to five characters first.
            IElementSuperUser oldDS = m_oldECUNetworkData.GetRootElement();
            IElementSuperUser newDS = m_newECUNetworkData.GetRootElement();
            string oldFileFormat = (string)oldDS.GetParameter("ECUNetworkFileFormat").Value;
            string oldFileVersion = (string)RemoveManufacturerExtension((string)oldDS.GetParameter("ECUNetworkFileVersion").Value, oldFileFormat);
            string newFileFormat = (string)newDS.GetParameter("ECUNetworkFileFormat").Value;
            string newFileVersion = (string)RemoveManufacturerExtension((string)newDS.GetParameter("ECUNetworkFileVersion").Value, newFileFormat);

            // check if the same file format is used in both structures
            if (!oldFileFormat.Equals(newFileFormat))
            {
                m_SendMessage(MessageIDList.ID_1628, MessagePriority.HighestPriority, this, oldFileFormat);
                return false;
            }

            // FIBEX+ files have no version restriction
            if (oldFileFormat.Equals("FIBEX+"))
            {
                // FIBEX+ files pass whatever their versions.
                return true;
            }
            else if (m_compatibleClasses.ContainsKey(oldFileFormat))
            {
                // check if the KMatrix versions are compatible
                ICollection<ICollection<string>> compatibleClasses = m_compatibleClasses[oldFileFormat];
                // check if both versions are contained in the same compatibility class.
                bool compliant = compatibleClasses.Any(compatibleClass => compatibleClass.Contains(oldFileVersion) && compatibleClass.Contains(newFileVersion));

                // Both versions must lie in one compatibility class. Example: FIBEX 2.0.0d to
                // 2.0.1 share the second class and pass; 1.2.0 to 3.0.0 do not, and the message
                // lists '1.1.5a 1.2.0 1.2.0a'.
                if (compliant)
                {
                    return true;
                }

                // Joins all versions of every class containing the old version, separated by
                // spaces; an old version in no class yields an empty list.
                string compatibleKMatrixVersions = compatibleClasses.Where(collection => collection.Contains(oldFileVersion)).SelectMany(collection => collection).Aggregate<string, string>("", (current, ver) => current + ver + " ");

                // remove trailing " "
                compatibleKMatrixVersions = compatibleKMatrixVersions.TrimEnd(' ');

                m_SendMessage(MessageIDList.ID_1604, MessagePriority.HighestPriority, this, oldFileFormat, compatibleKMatrixVersions);
            }

            // Formats that are neither FIBEX+ nor in the table fail without a message from this
            // method.
            return false;
        }

        /// <summary>
        /// Removes the manufacturer extension of a file version.
        /// </summary>
        /// <param name="rawVersion">The raw version.</param>
        /// <param name="format">The format.</param>
        /// <returns></returns>
        private string RemoveManufacturerExtension(string rawVersion, string format)
        {
            string result;

            // Only AUTOSAR versions are trimmed, to their first five characters; shorter strings
            // and other formats pass unchanged. Example: '3.2.1_x' becomes '3.2.1'.
            if (format.Equals("AUTOSAR"))
            {
                // only the first five characters of an AUTOSAR version are relevant
                if (rawVersion.Length <= 5)
                {
                    result = rawVersion;
                }
                else
                {
                    result = rawVersion.Substring(0, 5);
                }
            }
            else
            {
                result = rawVersion;
            }

            return result;
        }

        /// <summary>
        /// Gets the compatible update classes.
        /// </summary>
        /// <returns></returns>
        private static IDictionary<string, ICollection<ICollection<string>>> GetCompatibleUpdateClasses()
        {
            // Versions in one array may replace each other; an update across arrays or to an
            // unlisted version is rejected by FileVersionsAreCompliant. Strings must match
            // exactly, including letter suffixes.
            IDictionary<string, ICollection<ICollection<string>>> result = new Dictionary<string, ICollection<ICollection<string>>>();

            // define classes for FIBEX
            {
                ICollection<string> firstClassFIBEX = new string[] { "1.1.5a", "1.2.0", "1.2.0a" };
                ICollection<string> secondClassFIBEX = new string[] { "2.0.0b", "2.0.0d", "2.0.0e", "2.0.1" };
                ICollection<string> thirdClassFIBEX = new string[] { "3.0.0", "3.1.0" };
                ICollection<ICollection<string>> classesFIBEX =
                    new ICollection<string>[] { firstClassFIBEX, secondClassFIBEX, thirdClassFIBEX };

                result.Add("FIBEX", classesFIBEX);
            }

            // define classes for AUTOSAR
            {
                // AUTOSAR has a single class, so after trimming only 3.1.4 and 3.2.1 are accepted,
                // in either direction.
                ICollection<string> firstClassAUTOSAR = new string[] { "3.1.4", "3.2.1" };
                ICollection<ICollection<string>> classesAUTOSAR = new ICollection<string>[] { firstClassAUTOSAR };
                result.Add("AUTOSAR", classesAUTOSAR);
            }

            return result;
        }
    }
}
