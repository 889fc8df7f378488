/*
 * Runs a fixed sequence of repair passes over the bus configuration entities after an update,
 * comparing them with the new and old KMatrix data held in fields such as busCfgEntities,
 * kMatrixEntitiesNew, kMatrixEntitiesOld and kMatrixDataOld. PerformPostUpdateActions is the only
 * entry point; every other method is a private pass it calls directly or through
 * ReconfigureElementProperties. Each pass walks the top nodes of one busCfg entity kind and either
 * changes relations (port links, second-channel links, task assignments) or re-derives properties
 * through configurationSupporterExtended. Several property passes save user-set values first, let
 * configurationSupporterExtended recompute the property, and then write the saved value back if
 * the property is still settable. Many passes call First() on KMatrix reference relations, so a
 * busCfg frame, LPDU or signal without such a reference makes them throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using TorneTec.Hbc.Data;


namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal
{
    using torneTec.FlexRayMM.KMatrixImporter.Interfaces;

    internal partial class PostUpdateSupporter : AbstractUpdateSupporter
    {
        /// <summary>
        /// Passes the parameter object to the base class unchanged; this class adds no state of its
        /// own.
        /// </summary>
        public PostUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject)
            : base(updateSupporterParameterObject)
        {       
        }

        /// <summary>
        /// Runs the post-update passes in a fixed order and empties
        /// kmatrixSignalInstancesPendingForReassignment as a side effect. isDualChannelProject only
        /// decides whether the second-channel links are rebuilt. Exceptions from any pass stop the
        /// sequence, and the later passes do not run.
        /// </summary>
        internal void PerformPostUpdateActions(bool isDualChannelProject, IDictionary<string, ICollection<string>> kmatrixSignalInstancesPendingForReassignment)
        {
            // Keys are KMatrix signal instance ids; each value lists the KMatrix out-port ids the
            // instance should be assigned to in the simulation.
            SelectPendingElementsForSimulation(kmatrixSignalInstancesPendingForReassignment);
            // Runs before the WCET refresh at the end, so task assignments added here are included
            // in that refresh.
            AddMissingTxSignalInstancesToTasks();
            // Returns at once for single-channel projects; otherwise it may throw when more than
            // two busCfg elements share one KMatrix reference.
            RestoreRelatedElementReferencesOnSecondChannel(isDualChannelProject);
            ReconfigureElementProperties();
            EnsurePortConnectionConsistency();
            EnsureConsistencyOfTaskConnections();
            EnsureDefaultSwitchCodeConsistency();
            EnsureTransmissionModeTimingConsistency();
            // Runs last, after every pass that can change which signals a task carries. The
            // argument passed is null.
            configurationSupporterExtended.RefreshAllTasksWCETs(null);            
        }


        /// <summary>
        /// Re-selects pending signal instances for simulation against the new KMatrix. Ids that no
        /// longer exist in the new KMatrix are skipped silently. For each remaining instance it
        /// reports its frame once, then assigns the instance to each listed out-port that still
        /// exists and still parents it. The input dictionary is cleared at the end, whatever was
        /// assigned.
        /// </summary>
        private void SelectPendingElementsForSimulation(IDictionary<string, ICollection<string>> kmatrixSignalInstancesPendingForReassignment)
        {
            IKMatrixOutPort kmatrixOutPortIfc = kMatrixEntitiesNew.OutPort;
            IKMatrixSignalInstance kmatrixSignalInstanceIfc = kMatrixEntitiesNew.SignalInstance;

            var kmatrixFramesPendingForReassignment = new HashSet<string>();
            // The ECU id is taken from the first busCfg ECU top node; First() throws when there is
            // none.
            string ecuUIDNew = idAccKMatrixNew.GetValue(busCfgEntities.ECU.TopNodes.First());

            foreach (string signalInstanceIdKmatrix in kmatrixSignalInstancesPendingForReassignment.Keys)
            {
                IObjectBase signalInstanceKMatrix = kMatrixEntitiesNew.SignalInstance.TryToGetEntity(signalInstanceIdKmatrix);
                if (signalInstanceKMatrix != null)
                {
                    // The value read through fibexIdAccKMatrixNew on the signal instance is the
                    // key for de-duplicating messages. The message itself shows the short names of
                    // the parent signal and parent frame.
                    string frameIdKMatrix = fibexIdAccKMatrixNew.GetValue(signalInstanceKMatrix);
                    // First() throws if the signal instance has no parent KMatrix signal or no
                    // parent KMatrix frame.
                    IObjectBase parentKMatrixSignalElement = kmatrixSignalInstanceIfc.Relations.IsChildOfKMatrixSignal.Children(signalInstanceKMatrix).First();
                    IObjectBase parentKMatrixFrameElement = kmatrixSignalInstanceIfc.Relations.IsChildOfKMatrixFrame.Children(signalInstanceKMatrix).First();
                    // HashSet.Add returns false for a key it already holds. If two pending
                    // instances give the same key, only the first one sends the message, but both
                    // are still assigned.
                    if (kmatrixFramesPendingForReassignment.Add(frameIdKMatrix))
                    {
                        sendMessageDelegate(MessageIDList.SelectKMatrixFrameForSimulationAutomatically,
                            MessagePriority.High, 
                            this, 
                            shortNameAccKMatrixNew.GetValue(parentKMatrixSignalElement),
                            shortNameAccKMatrixNew.GetValue(parentKMatrixFrameElement));
                    }

                    // Out-port ids are checked one by one; an id that is missing in the new
                    // KMatrix is skipped without a message.
                    foreach (string kmatrixOutPortId in kmatrixSignalInstancesPendingForReassignment[signalInstanceIdKmatrix])
                    {
                        IObjectBase kmatrixOutPort = kMatrixEntitiesNew.OutPort.TryToGetEntity(kmatrixOutPortId);
                        if (kmatrixOutPort != null)
                        {
                            // Assignment happens only if the out-port still parents this signal
                            // instance in the new KMatrix, so links that the update removed are
                            // not recreated.
                            if (kmatrixOutPortIfc.Relations.IsParentOfKMatrixSignalInstance.Children(kmatrixOutPort).Contains(signalInstanceKMatrix))
                            {
                                configurationSupporterExtended.AssignSignalToSimulation(ecuUIDNew, signalInstanceIdKmatrix, kmatrixOutPortId);
                            }
                        }
                    }
                }
            }

            // Clears the caller's dictionary, including entries that were skipped above.
            kmatrixSignalInstancesPendingForReassignment.Clear();
        }

        /// <summary>
        ///  We get issues with the initially mapping of the handling transmission mode, caused by the design of the FIBEX- import process.
        ///  At some unknown point in time, the torneTec-BusTimingRatio and the torneTec-BusTimingOffset for the mainCycle-Timing of the Frame
        ///  are written to the FIBEX-File. Usually this information is needed by the KMatrix-import process, usually using Try... methods
        ///  which return false if the information is not available. but in this case -for whatever reasons - they simple keep the corresponding
        ///  properties of the frame empty.
        ///  Fixing this by code seemed to be easier than "correctly" handling this issue in the python scripts.
        ///  so we simply call the correspondig function for all frames in the busCfg...      
        /// </summary>
        private void EnsureTransmissionModeTimingConsistency()
        {
            // When the old KMatrix has no transmission mode declarations, no frame is touched.
            // Otherwise every busCfg frame is updated, whether or not its timing was empty.
            if (kMatrixEntitiesOld.TransmissionModeDeclaration.TopNodes.Any())
            {
                IBusCfgFrame busCfgFrameIfc = busCfgEntities.Frame;
                foreach (IObjectBase busCfgFrameTopNode in busCfgFrameIfc.TopNodes)
                {
                    configurationSupporterExtended.UpdateTransmissionMode(busCfgFrameTopNode);
                }
            }
        }

        /// <summary>
        /// For every busCfg frame, passes the frame, its referenced KMatrix frame and the old
        /// KMatrix data to SetDefaultSwitchCode. First() throws for a frame without an ECUFrameRef.
        /// </summary>
        private void EnsureDefaultSwitchCodeConsistency()
        {
            foreach (IObjectBase busCfgFrameElement in busCfgEntities.Frame.TopNodes)
            {
                IObjectBase referencedKMatrixFrameElement = busCfgEntities.Frame.Relations.ECUFrameRef.Children(busCfgFrameElement).First();
                configurationSupporterExtended.SetDefaultSwitchCode(busCfgFrameElement, referencedKMatrixFrameElement, kMatrixDataOld);
            }
        }

        /// <summary>
        /// Handles only frames that carry at least one signal instance. Ports linked at frame level
        /// that carry no signal instance are deleted. LPDUs of the frame that are linked to no port
        /// are then linked to the frame's ports.
        /// </summary>
        private void EnsurePortConnectionConsistency()
        {
            IBusCfgLPDU busCfgLpduIfc = busCfgEntities.LPDU;

            IBusCfgFrame busCfgFrameIfc = busCfgEntities.Frame;
            IEnumerable<IObjectBase> busCfgFrameElements = busCfgEntities.Frame.TopNodes.Where(el => busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(el).Any());
            foreach (var busCfgFrameElement in busCfgFrameElements)
            {
                IEnumerable<IObjectBase> connectedPortsOnFrameLevel = busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrameElement);
                // ToList fixes the set of ports to delete before any Delete call, so the deletions
                // do not change the collection being looped over.
                var portsWithoutSignalInstances = connectedPortsOnFrameLevel.Where(el => !busCfgEntities.AbstractPort.Relations.IsParentOfBusCfgSignalInstance.Children(el).Any()).ToList();
                foreach (IObjectBase portElement in portsWithoutSignalInstances)
                {
                    busCfgEntities.AbstractPort.Delete(portElement);

                }

                var lpdusOfFrame = busCfgFrameIfc.Relations.IsChildOfBusCfgLPDU.Children(busCfgFrameElement);
                // Where is deferred, so each LPDU is tested just before it is handled. An LPDU
                // that already has a port keeps its existing links and gets no new ones.
                IEnumerable<IObjectBase> lpdusWithoutPorts = lpdusOfFrame.Where(el => !busCfgLpduIfc.Relations.IsChildOfBusCfgAbstractPort.Children(el).Any());
                foreach (IObjectBase lpdu in lpdusWithoutPorts)
                {
                    // Adds the frame's port enumeration as a whole to the LPDU. That enumeration
                    // is the one read before the deletions above.
                    busCfgLpduIfc.Relations.IsChildOfBusCfgAbstractPort.Add(connectedPortsOnFrameLevel, lpdu);
                }
            }
        }

        /// <summary>
        /// For each communication task that already has at least one out-port, looks at the frames
        /// the task parents. Every out-port of those frames that the task does not yet own gets its
        /// first signal instance assigned. Tasks without any out-port are left alone, even if they
        /// parent frames.
        /// </summary>
        private void AddMissingTxSignalInstancesToTasks()
        {
            IBusCfgCommunicationTask busCfgTaskIfc = busCfgEntities.CommunicationTask;
            IBusCfgOutPort busCfgOutPortIfc = busCfgEntities.OutPort;
            foreach (var busCfgTaskElement in busCfgTaskIfc.TopNodes)
            {
                var assignedOutports = busCfgTaskIfc.Relations.IsParentOfBusCfgOutPort.Children(busCfgTaskElement);                
                if (assignedOutports.Any())
                {
                    // Stays null when the task is not mapped to an application task; the signal is
                    // then assigned to the communication task itself.
                    string assignedAppTask = null;
                    IEnumerable<IObjectBase> mappedAppTasks = busCfgTaskIfc.Relations.IsChildOfBusCfgApplicationTask.Children(busCfgTaskElement);
                    if (mappedAppTasks.Any())
                    {
                        // Only the first mapped application task is used, and its id is read
                        // through idAccKMatrixNew.
                        assignedAppTask = idAccKMatrixNew.GetValue(mappedAppTasks.First());
                    }

                    foreach (var frame in busCfgTaskIfc.Relations.IsParentOfBusCfgFrame.Children(busCfgTaskElement))
                    {
                        var frameOutPorts = busCfgEntities.Frame.Relations.IsChildOfBusCfgOutPort.Children(frame);
                        foreach (var outPort in frameOutPorts)
                        {
                            // Out-ports already assigned to this task are skipped, so running the
                            // pass again adds nothing twice.
                            if (!assignedOutports.Contains(outPort))
                            {
                                IObjectBase sigInst = null;
                                // Only the first signal instance of the out-port is assigned.
                                // Out-ports without signal instances are skipped.
                                if (busCfgOutPortIfc.Relations.IsParentOfBusCfgSignalInstance.Children(outPort).Any())
                                {
                                    sigInst = busCfgOutPortIfc.Relations.IsParentOfBusCfgSignalInstance.Children(outPort).First();
                                }
                                if (sigInst != null)
                                {
                                    if (assignedAppTask == null)
                                    {
                                        configurationSupporterExtended.AssignSignalToTask(idAccBusCfg.GetValue(busCfgTaskElement), 
                                            idAccBusCfg.GetValue(sigInst), 
                                            idAccBusCfg.GetValue(outPort));
                                    }
                                    else
                                    {
                                        // add to existing application
                                        configurationSupporterExtended.AssignSignalToTask(assignedAppTask, 
                                            idAccBusCfg.GetValue(sigInst), 
                                            idAccBusCfg.GetValue(outPort));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links the two channel copies of a busCfg element through its
        /// RelatedHIL…OnTheSecondChannel relation. Copies are found by grouping frames, LPDUs,
        /// signal instances and signals by the KMatrix element they reference. A group of one has
        /// its link cleared, a group of two is linked both ways, and larger groups throw for LPDUs,
        /// frames and signals.
        /// </summary>
        private void RestoreRelatedElementReferencesOnSecondChannel(bool isDualChannelProject)
        {
            if (!isDualChannelProject)
            {
                return;
            }

            IBusCfgLPDU busCfgLpduIfc = busCfgEntities.LPDU;
            IBusCfgFrame busCfgFrameIfc = busCfgEntities.Frame;
            IBusCfgSignalInstance busCfgSignalInstanceIfc = busCfgEntities.SignalInstance;
            IBusCfgSignal busCfgSignalIfc = busCfgEntities.Signal;
            IBusCfgInPort busCfgInPortIfc = busCfgEntities.InPort;
            IBusCfgOutPort busCfgOutPortIfc = busCfgEntities.OutPort;


            // Each map key is a KMatrix element, and its value lists the busCfg elements that
            // reference it, in top-node order.
            Dictionary<IObjectBase, IList<IObjectBase>> frameKMatrixRefs = new Dictionary<IObjectBase, IList<IObjectBase>>();
            Dictionary<IObjectBase, IList<IObjectBase>> lpduKMatrixRefs = new Dictionary<IObjectBase, IList<IObjectBase>>();
            Dictionary<IObjectBase, IList<IObjectBase>> signalInstanceKMatrixRefs = new Dictionary<IObjectBase, IList<IObjectBase>>();
            Dictionary<IObjectBase, IList<IObjectBase>> signalKMatrixRefs = new Dictionary<IObjectBase, IList<IObjectBase>>();


            FillKMatrixRefCache(frameKMatrixRefs, busCfgFrameIfc, busCfgFrameIfc.Relations.ECUFrameRef);
            FillKMatrixRefCache(lpduKMatrixRefs, busCfgLpduIfc, busCfgLpduIfc.Relations.ECULPDURef);
            FillKMatrixRefCache(signalInstanceKMatrixRefs, busCfgSignalInstanceIfc, busCfgSignalInstanceIfc.Relations.ECUSignalInstanceRef);
            FillKMatrixRefCache(signalKMatrixRefs, busCfgSignalIfc, busCfgSignalIfc.Relations.ECUSignalRef);


            foreach (IObjectBase kmatrixLPDURef in lpduKMatrixRefs.Keys)
            {
                // Example: busCfg LPDUs A and B both reference KMatrix LPDU K, so the list is [A,
                // B] and A and B are linked to each other. A third LPDU referencing K throws. A
                // count of zero cannot occur, because lists are only created when an element is
                // added.
                switch (lpduKMatrixRefs[kmatrixLPDURef].Count)
                {
                    case 1:
                        busCfgLpduIfc.Relations.RelatedHILLPDUOnTheSecondChannel.Clear(lpduKMatrixRefs[kmatrixLPDURef][0]);
                        break;
                    case 2:
                        busCfgLpduIfc.Relations.RelatedHILLPDUOnTheSecondChannel.Add(lpduKMatrixRefs[kmatrixLPDURef][0], lpduKMatrixRefs[kmatrixLPDURef][1]);
                        busCfgLpduIfc.Relations.RelatedHILLPDUOnTheSecondChannel.Add(lpduKMatrixRefs[kmatrixLPDURef][1], lpduKMatrixRefs[kmatrixLPDURef][0]);
                        break;
                    default:
                        throw new ApplicationException("Elements already connected!");
                }
            }

            foreach (IObjectBase kmatrixFrameRef in frameKMatrixRefs.Keys)
            {
                switch (frameKMatrixRefs[kmatrixFrameRef].Count)
                {
                    case 1:
                        // A single frame also clears the second-channel links of its signal
                        // instances, out-ports and in-ports. The signal instance loop below
                        // handles only pairs, so these child links are cleared only here.
                        busCfgFrameIfc.Relations.RelatedHILFrameOnTheSecondChannel.Clear(frameKMatrixRefs[kmatrixFrameRef][0]);
                        foreach (IObjectBase signalInstance in busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(frameKMatrixRefs[kmatrixFrameRef][0]))
                        {
                            busCfgSignalInstanceIfc.Relations.RelatedHILSignalInstanceOnTheSecondChannel.Clear(signalInstance);
                        }
                        foreach (IObjectBase outPort in busCfgFrameIfc.Relations.IsChildOfBusCfgOutPort.Children(frameKMatrixRefs[kmatrixFrameRef][0]))
                        {
                            busCfgOutPortIfc.Relations.RelatedHILOutPortOnTheSecondChannel.Clear(outPort);
                        }
                        foreach (IObjectBase inPort in busCfgFrameIfc.Relations.IsChildOfBusCfgInPort.Children(frameKMatrixRefs[kmatrixFrameRef][0]))
                        {
                            busCfgInPortIfc.Relations.RelatedHILInPortOnTheSecondChannel.Clear(inPort);

                        }
                        break;
                    case 2:
                        // Links both ways, so either frame of the pair finds the other one.
                        busCfgFrameIfc.Relations.RelatedHILFrameOnTheSecondChannel.Add(frameKMatrixRefs[kmatrixFrameRef][1], frameKMatrixRefs[kmatrixFrameRef][0]);
                        busCfgFrameIfc.Relations.RelatedHILFrameOnTheSecondChannel.Add(frameKMatrixRefs[kmatrixFrameRef][0], frameKMatrixRefs[kmatrixFrameRef][1]);
                        break;
                    default:
                        throw new ApplicationException("Elements already connected!");
                }
            }

            foreach (IObjectBase kmatrixSignalInstanceRef in signalInstanceKMatrixRefs.Keys)
            {
                // Only pairs are handled. Single signal instances and groups of more than two are
                // left unchanged, and no exception is thrown.
                if (signalInstanceKMatrixRefs[kmatrixSignalInstanceRef].Count == 2)
                {
                    busCfgSignalInstanceIfc.Relations.RelatedHILSignalInstanceOnTheSecondChannel.Add(signalInstanceKMatrixRefs[kmatrixSignalInstanceRef][1], signalInstanceKMatrixRefs[kmatrixSignalInstanceRef][0]);
                    busCfgSignalInstanceIfc.Relations.RelatedHILSignalInstanceOnTheSecondChannel.Add(signalInstanceKMatrixRefs[kmatrixSignalInstanceRef][0], signalInstanceKMatrixRefs[kmatrixSignalInstanceRef][1]);

                    // Ports are taken from the first instance of the pair only. The relation
                    // passed in lets SetRelatedPortOnTheSecondChannel use the link that was just
                    // added.
                    var busCfgSignalInstanceElement = signalInstanceKMatrixRefs[kmatrixSignalInstanceRef][0];                   
                    foreach (var busCfgAbstractPortElement in busCfgSignalInstanceIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgSignalInstanceElement))
                    {
                        configurationSupporterExtended.SetRelatedPortOnTheSecondChannel(busCfgAbstractPortElement, busCfgSignalInstanceElement, busCfgSignalInstanceIfc.Relations.RelatedHILSignalInstanceOnTheSecondChannel);
                    }
                }
            }

            foreach (var kmatrixSignalRef in signalKMatrixRefs.Keys)
            {
                // Same rule as for LPDUs: one signal clears its link, two are linked both ways,
                // more throw.
                switch (signalKMatrixRefs[kmatrixSignalRef].Count)
                {
                    case 1:
                        busCfgSignalIfc.Relations.RelatedHILSignalOnTheSecondChannel.Clear(signalKMatrixRefs[kmatrixSignalRef][0]);
                        break;
                    case 2:
                        busCfgSignalIfc.Relations.RelatedHILSignalOnTheSecondChannel.Add(signalKMatrixRefs[kmatrixSignalRef][1], signalKMatrixRefs[kmatrixSignalRef][0]);
                        busCfgSignalIfc.Relations.RelatedHILSignalOnTheSecondChannel.Add(signalKMatrixRefs[kmatrixSignalRef][0], signalKMatrixRefs[kmatrixSignalRef][1]);
                        break;
                    default:
                        throw new ApplicationException("Elements already connected!");
                }
            }
        }

        /// <summary>
        /// Runs the property passes in order. UpdateNamedElementProperties comes last and copies
        /// names and descriptions from the new KMatrix.
        /// </summary>
        private void ReconfigureElementProperties()
        {
            ReconfigureAliveCounterProperty();
            ReconfigureKeyFrameTypeProperty();
            ReconfigureIgnoreUpdateBitProperty();
            ReconfigureInitSLSw_HwEnableProperty();            
            ReconfigureCommonTXBufferModeProperty();
            UpdateNamedElementProperties();
        }

        /// <summary>
        /// For every busCfg out-port, saves the alive counter settings and the SLBlockGeneration
        /// setting. It then lets ConfigureAliveCounterProperty recompute settability and writes the
        /// saved values back.
        /// </summary>
        private void ReconfigureAliveCounterProperty()
        {
            IBusCfgOutPort busCfgOutPortIfc = busCfgEntities.OutPort;
            foreach (IObjectBase busCfgOutPortElement in busCfgOutPortIfc.TopNodes)
            {               
                //Save properties values
                bool hadIsUsedAsAlive = busCfgOutPortIfc.Data.IsUsedAsAliveCounter.IsSettable(busCfgOutPortElement);                
                // Stays false when the flag was not settable. The start, stop and increment values
                // are then not saved and not restored.
                bool wasUsedAsAliveCounter = false;
                bool wasUsedAsECC = false;
                object aliveCounterStart = null, aliveCounterStop = null, aliveCounterIncrement = null;
                // SLBlockGeneration is saved for every out-port and restored unconditionally at
                // the end of the loop, both its settable flag and its value.
                bool? previousSLBlockGenSettingOfOutPort = busCfgOutPortIfc.Data.SLBlockGeneration[busCfgOutPortElement];
                bool hadSLBlockGenerationSet = busCfgOutPortIfc.Data.SLBlockGeneration.IsSettable(busCfgOutPortElement);

                if (hadIsUsedAsAlive)
                {
                    // .Value throws if the flag is settable but has no value.
                    wasUsedAsAliveCounter = busCfgOutPortIfc.Data.IsUsedAsAliveCounter[busCfgOutPortElement].Value;
                }

                if (wasUsedAsAliveCounter)
                {
                    aliveCounterStart = busCfgOutPortIfc.Data.AliveCounterStart[busCfgOutPortElement];
                    aliveCounterStop = busCfgOutPortIfc.Data.AliveCounterStop[busCfgOutPortElement];
                    aliveCounterIncrement = busCfgOutPortIfc.Data.AliveCounterIncrement[busCfgOutPortElement];
                    // A missing value counts as false.
                    wasUsedAsECC = busCfgOutPortIfc.Data.GenerateTRCSignalAliveCounterVariables[busCfgOutPortElement].HasValue ? busCfgOutPortIfc.Data.GenerateTRCSignalAliveCounterVariables[busCfgOutPortElement].Value : false;
                }

                string elementId = idAccBusCfg.GetValue(busCfgOutPortElement);
                configurationSupporterExtended.ConfigureAliveCounterProperty(elementId);

                //Restore properties values
                if (hadIsUsedAsAlive && busCfgOutPortIfc.Data.IsUsedAsAliveCounter.IsSettable(busCfgOutPortElement))
                {
                    // The flag is written back before SetAliveCounterProperty runs. The start,
                    // stop and increment values are written afterwards, so the saved values are
                    // the ones left on the port.
                    busCfgOutPortIfc.Data.IsUsedAsAliveCounter[busCfgOutPortElement] = wasUsedAsAliveCounter;
                    //now we execute SetAliveCounterProperty in the configurationSupporterExtended
                    configurationSupporterExtended.SetAliveCounterProperty(elementId);

                    if (wasUsedAsAliveCounter)
                    {
                        busCfgOutPortIfc.Data.AliveCounterStart[busCfgOutPortElement] = aliveCounterStart;
                        busCfgOutPortIfc.Data.AliveCounterStop[busCfgOutPortElement] = aliveCounterStop;
                        busCfgOutPortIfc.Data.AliveCounterIncrement[busCfgOutPortElement] = aliveCounterIncrement;
                        if (wasUsedAsECC)
                        {
                            // Only a saved true is written back. A saved false leaves whatever
                            // value the reconfiguration set.
                            busCfgOutPortIfc.Data.GenerateTRCSignalAliveCounterVariables[busCfgOutPortElement] = true;
                        }
                    }
                }
                busCfgOutPortIfc.Data.SLBlockGeneration.SetSettable(busCfgOutPortElement, hadSLBlockGenerationSet);
                busCfgOutPortIfc.Data.SLBlockGeneration[busCfgOutPortElement] = previousSLBlockGenSettingOfOutPort;
            }
        }

        /// <summary>
        /// Recomputes the key frame type of every busCfg frame from the new KMatrix and reports
        /// each change once per KMatrix frame short name. The frame's LPDUs are then recomputed
        /// from the same KMatrix frame.
        /// </summary>
        private void ReconfigureKeyFrameTypeProperty()
        {
            IBusCfgFrame busCfgFrameIfc = busCfgEntities.Frame;
            HashSet<string> kmatrixIdsAlreadyReported = new HashSet<string>();
            foreach (IObjectBase busCfgFrameElement in busCfgFrameIfc.TopNodes)
            {
                // First() throws for a frame without an ECUFrameRef.
                IObjectBase kmatrixReferencedFrameElement = busCfgFrameIfc.Relations.ECUFrameRef.Children(busCfgFrameElement).First();
                EFlexRayKeySlotType? typeBeforeFrameUpdate = busCfgFrameIfc.Data.FlexRayKeyFrameType[busCfgFrameElement];

                configurationSupporterExtended.ConfigureFlexRayPDUType(kmatrixReferencedFrameElement, busCfgFrameElement, kMatrixEntitiesNew);

                EFlexRayKeySlotType? typeAfterFrameUpdate = busCfgFrameIfc.Data.FlexRayKeyFrameType[busCfgFrameElement];
                // Nullable Equals treats two nulls as equal. Example: before KEY_PAYLOAD_0, after
                // another type sends one message with both names. A missing value is reported as
                // an empty string.
                if (!typeBeforeFrameUpdate.Equals(typeAfterFrameUpdate))
                {
                    string shortname = kMatrixEntitiesNew.Frame.Data.ShortName[kmatrixReferencedFrameElement];
                    // The HashSet limits the report to once per short name, even if several busCfg
                    // frames reference frames with that name.
                    if (kmatrixIdsAlreadyReported.Add(shortname))
                    {
                        sendMessageDelegate(MessageIDList.KmatrixChangedFaultyKeyFrameTypeParameter, 
                            MessagePriority.High, 
                            this, shortname, 
                            typeBeforeFrameUpdate.ToString(), 
                            typeAfterFrameUpdate.ToString());
                    }
                    
                }                

                // application of the knowledge gathered in the previous (Frame-) related step for the other entities                     
                var lpdusUnderCurrentFrame = busCfgFrameIfc.Relations.IsChildOfBusCfgLPDU.Children(busCfgFrameElement);
                foreach (var lpdu in lpdusUnderCurrentFrame)
                {
                    // The LPDU overload gets no KMatrix entity set, only the referenced KMatrix
                    // frame and the LPDU.
                    configurationSupporterExtended.ConfigureFlexRayPDUType(kmatrixReferencedFrameElement, lpdu);
                }
            }
        }

        /// <summary>
        /// For every frame, passes the saved IgnoreUpdateBit to SetIgnoreUpdateBitParameter,
        /// defaulting to true when it is not settable. The frame's resulting settability then
        /// becomes the settability of GenerateTRCPDUUpdateBitVariables on its ports.
        /// </summary>
        private void ReconfigureIgnoreUpdateBitProperty()
        {
            IBusCfgFrame busCfgFrameIfc = busCfgEntities.Frame;
            IBusCfgAbstractPort busCfgAbstPortIfc = busCfgEntities.AbstractPort;
            foreach (IObjectBase busCfgFrameElement in busCfgFrameIfc.TopNodes)
            {
                bool hasIgnoreFlag = busCfgFrameIfc.Data.IgnoreUpdateBit.IsSettable(busCfgFrameElement);
                bool ignoreUpdateBit = true;
                if (hasIgnoreFlag)
                {
                    // .Value throws if the flag is settable but empty.
                    ignoreUpdateBit = busCfgFrameIfc.Data.IgnoreUpdateBit[busCfgFrameElement].Value;
                }

                configurationSupporterExtended.SetIgnoreUpdateBitParameter(busCfgFrameElement, ignoreUpdateBit);

                // Read after the call above, so it reflects the settability that
                // SetIgnoreUpdateBitParameter left.
                bool generatePduUpdateBitVars = busCfgFrameIfc.Data.IgnoreUpdateBit.IsSettable(busCfgFrameElement);

                // now we update the child ports
                IEnumerable<IObjectBase> portElements = busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrameElement);
                foreach (var portElement in portElements)
                {                   
                    busCfgAbstPortIfc.Data.GenerateTRCPDUUpdateBitVariables.SetSettable(portElement, generatePduUpdateBitVars);
                }                
            }
        }

        /// <summary>
        /// Decides, from the frame triggering type of the referenced KMatrix frame, whether the HW
        /// and SW init-enable flags apply. Saved values, defaulting to true, are written back when
        /// the flags apply; otherwise both are made unsettable and cleared.
        /// </summary>
        private void ReconfigureInitSLSw_HwEnableProperty()
        {
            IBusCfgFrame busCfgFrameIfc = busCfgEntities.Frame;
            IKMatrixFrame kmatrixFrameIfc = kMatrixEntitiesNew.Frame;
            foreach (IObjectBase busCfgFrameElement in busCfgFrameIfc.TopNodes)
            {
                // True for every key frame type other than KEY_PAYLOAD_0. .Value throws when the
                // frame has no key frame type.
                bool isKeyPayload = busCfgFrameIfc.Data.FlexRayKeyFrameType[busCfgFrameElement].Value != EFlexRayKeySlotType.KEY_PAYLOAD_0;
                bool hasHwInitSetting = busCfgFrameIfc.Data.InitSLModelStartHWEnable.IsSettable(busCfgFrameElement);
                bool hwInitValue = true;
                if (hasHwInitSetting)
                {
                    bool? value = busCfgFrameIfc.Data.InitSLModelStartHWEnable[busCfgFrameElement];
                    hwInitValue = value.Value; //on is the default
                }                
                bool hasSwInitSetting = busCfgFrameIfc.Data.InitSLModelStartSWEnable.IsSettable(busCfgFrameElement);
                bool swInitValue = true;
                if (hasSwInitSetting)
                {
                    bool? value = busCfgFrameIfc.Data.InitSLModelStartSWEnable[busCfgFrameElement];
                    swInitValue = value.Value;
                }
               
                
                IObjectBase kmatrixReferencedFrameElement = busCfgFrameIfc.Relations.ECUFrameRef.Children(busCfgFrameElement).FirstOrDefault();
                // Returns from the whole method, not just this iteration, so frames later in
                // TopNodes keep their current flags.
                if (kmatrixReferencedFrameElement == null)
                {
                    return;
                }
                EFrameTriggeringType ftt = kmatrixFrameIfc.Data.FrameTriggeringType[kmatrixReferencedFrameElement].Value;
                // For ASYNC_MIXED, the channel 2 triggering type decides.
                if (ftt == EFrameTriggeringType.ASYNC_MIXED)
                {
                    ftt = kmatrixFrameIfc.Data.FrameTriggeringTypeCh2[kmatrixReferencedFrameElement].Value;
                }
                // Example: TRIG_FC with key type KEY_PAYLOAD_0 makes both flags settable and
                // restores the saved values. With any other key type, the HW flag becomes
                // unsettable but its saved value is still written.
                if (ftt == EFrameTriggeringType.EXISTING_PAYLOAD 
                    || ftt == EFrameTriggeringType.EXISTING_NULL 
                    || ftt == EFrameTriggeringType.SINGLE_SHOT
                    || ftt == EFrameTriggeringType.COND 
                    || ftt == EFrameTriggeringType.TRIG_FC)
                {
                    busCfgFrameIfc.Data.InitSLModelStartHWEnable.SetSettable(busCfgFrameElement, !isKeyPayload); //true iff not-key
                    busCfgFrameIfc.Data.InitSLModelStartSWEnable.SetSettable(busCfgFrameElement, true); // always settable, independent of key
                    busCfgFrameIfc.Data.InitSLModelStartHWEnable[busCfgFrameElement] = hwInitValue;
                    busCfgFrameIfc.Data.InitSLModelStartSWEnable[busCfgFrameElement] = swInitValue;
                }
                else
                {
                    // Any other triggering type removes both flags: neither is settable, and both
                    // values are null.
                    busCfgFrameIfc.Data.InitSLModelStartHWEnable.SetSettable(busCfgFrameElement, false);
                    busCfgFrameIfc.Data.InitSLModelStartSWEnable.SetSettable(busCfgFrameElement, false);
                    busCfgFrameIfc.Data.InitSLModelStartHWEnable[busCfgFrameElement] = null;
                    busCfgFrameIfc.Data.InitSLModelStartSWEnable[busCfgFrameElement] = null;
                }   
            }
        }

       
        /// <summary>
        /// For every LPDU, saves CommonTXBufferMode, recomputes it from the referenced KMatrix
        /// LPDU, and writes the saved value back if the property is still settable. The default is
        /// false.
        /// </summary>
        private void ReconfigureCommonTXBufferModeProperty()
        {
            IBusCfgLPDU busCfgLpduIfc = busCfgEntities.LPDU;
            foreach (IObjectBase busCfgLpduElement in busCfgLpduIfc.TopNodes)
            {
                bool hasCbMode = busCfgLpduIfc.Data.CommonTXBufferMode.IsSettable(busCfgLpduElement);
                bool cbMode = false;
                if (hasCbMode)
                {
                    cbMode = busCfgLpduIfc.Data.CommonTXBufferMode[busCfgLpduElement].Value;
                }

                // First() throws for an LPDU without an ECULPDURef.
                IObjectBase ecuLpduElement = busCfgLpduIfc.Relations.ECULPDURef.Children(busCfgLpduElement).First();
                configurationSupporterExtended.ConfigureLPDUCommonBufferMode(ecuLpduElement, busCfgLpduElement, kMatrixEntitiesNew);

                if (hasCbMode && busCfgLpduIfc.Data.CommonTXBufferMode.IsSettable(busCfgLpduElement))
                {
                    busCfgLpduIfc.Data.CommonTXBufferMode[busCfgLpduElement] = cbMode;
                }
            }
        }

        /// <summary>
        /// Copies the short name, German and English descriptions and long names from the
        /// referenced KMatrix element to each busCfg cluster, channel, frame, signal and LPDU.
        /// </summary>
        private void UpdateNamedElementProperties()
        {
            IBusCfgAbstractNamedElementData namedElementStructuralData = busCfgEntities.AbstractNamedElement.Data;
            IKMatrixAbstractNamedElementData kmatrixNamedDataIfc = kMatrixEntitiesNew.AbstractNamedElement.Data;            

            // This KMatrix data is used only to look up channels by id in
            // GetReferencedKMatrixElement.
            IKMatrixData kmatrixData = configurationManager.GetKMatrixData();            
            var busEntityIfcs = new IBusEntity[] {busCfgEntities.Cluster, busCfgEntities.Channel, busCfgEntities.Frame, busCfgEntities.Signal, busCfgEntities.LPDU};
            foreach (IBusEntity busEntityIfc in busEntityIfcs)
            {
                foreach (IObjectBase busCfgElement in busEntityIfc.TopNodes)
                {
                    IObjectBase kmatrixReferencedElement = GetReferencedKMatrixElement(busCfgElement, kmatrixData);

                    if (kmatrixReferencedElement != null)
                    {                                              
                        string shortName = kmatrixNamedDataIfc.ShortName[kmatrixReferencedElement];
                        // A null short name keeps the existing busCfg short name.
                        if (shortName != null)
                        {
                            namedElementStructuralData.ShortName[busCfgElement] = shortName;
                        }
                        // Descriptions and long names are copied as they are, so a null in the
                        // KMatrix clears the busCfg value.
                        if (busCfgEntities.AbstractNamedElement.CanHandleEntity(busCfgElement))
                        {                          
                            namedElementStructuralData.DescriptionDe[busCfgElement] = kmatrixNamedDataIfc.DescriptionDe[kmatrixReferencedElement];
                            namedElementStructuralData.DescriptionEn[busCfgElement] = kmatrixNamedDataIfc.DescriptionEn[kmatrixReferencedElement];
                            namedElementStructuralData.LongNameDe[busCfgElement] = kmatrixNamedDataIfc.LongNameDe[kmatrixReferencedElement];
                            namedElementStructuralData.LongNameEn[busCfgElement] = kmatrixNamedDataIfc.LongNameEn[kmatrixReferencedElement];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the KMatrix element for a busCfg element by its kind. A cluster maps to the first
        /// new KMatrix cluster, and a channel is looked up by its busCfg id. A frame, signal or
        /// LPDU follows its ECU reference, and First() throws if that reference is missing. Any
        /// other kind throws IncorrectEntityTypeException.
        /// </summary>
        private IObjectBase GetReferencedKMatrixElement(IObjectBase busCfgEntity, IKMatrixData fileDataStructure)
        {
            if (busCfgEntities.Cluster.CanHandleEntity(busCfgEntity))
            {
                return kMatrixEntitiesNew.Cluster.TopNodes.First();
            }
            if (busCfgEntities.Channel.CanHandleEntity(busCfgEntity))
            {
                return fileDataStructure.Entities.Channel.GetEntity(idAccBusCfg.GetValue(busCfgEntity));
            }
            if (busCfgEntities.Frame.CanHandleEntity(busCfgEntity))
            {
                return busCfgEntities.Frame.Relations.ECUFrameRef.Children(busCfgEntity).First();
            }
            if (busCfgEntities.Signal.CanHandleEntity(busCfgEntity))
            {
                return busCfgEntities.Signal.Relations.ECUSignalRef.Children(busCfgEntity).First();
            }
            if (busCfgEntities.LPDU.CanHandleEntity(busCfgEntity))
            {
                return busCfgEntities.LPDU.Relations.ECULPDURef.Children(busCfgEntity).First();
            }
            throw new torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Exceptions.IncorrectEntityTypeException(idAccBusCfg.GetValue(busCfgEntity), busCfgEntities.Element.Data.EntityTypeName.GetValue(busCfgEntity));
        }

        /// <summary>
        /// Groups each top node of entityInterface under the first KMatrix element it references.
        /// Nodes without a reference are skipped. Each list starts with capacity 2 for a channel
        /// pair, and the order of entries follows TopNodes, which fixes which element is [0] and
        /// which is [1].
        /// </summary>
        private void FillKMatrixRefCache(Dictionary<IObjectBase, IList<IObjectBase>> cacheDs, IBusEntity entityInterface,
            IRelationAccessor relationToKMatrixRef)
        {
            foreach (IObjectBase topNode in entityInterface.TopNodes)
            {
                IObjectBase kmatrixRef = relationToKMatrixRef.Children(topNode).FirstOrDefault();
                if (kmatrixRef != null)
                {
                    if (!cacheDs.ContainsKey(kmatrixRef))
                    {
                        cacheDs.Add(kmatrixRef, new List<IObjectBase>(2));
                    }
                    // Prevents adding the same busCfg node twice to one list, which would
                    // otherwise raise the count to two.
                    if (!cacheDs[kmatrixRef].Contains(topNode))
                    {
                        cacheDs[kmatrixRef].Add(topNode);
                    }
                }
            }
        }
    }
}
