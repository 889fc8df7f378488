using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter {
    /// <summary>
    /// Re-validates every BusCfg LPDU against the new KMatrix after a cluster update.
    /// </summary>
    internal class LpduUpdateSupporter : AbstractUpdateSupporter {
        public LpduUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject) : base(updateSupporterParameterObject)
        {
        }

        /// <summary>
        /// LPDUs whose reference is still correct are kept. Every other LPDU is deleted, after
        /// trying, for each of its frames, to create BusCfg LPDUs for the new KMatrix LPDUs that
        /// frame lacks. Afterwards LPDUs without a frame are removed and, in dual-channel clusters,
        /// second-channel links are set again.
        /// </summary>
        internal void PerformUpdate()
        {
            var kmFrameNew = kMatrixEntitiesNew.Frame;
            var busCfgLPDU = busCfgEntities.LPDU;
            var busCfgFrame = busCfgEntities.Frame;
            var kmFrameOld = kMatrixEntitiesOld.Frame;
            var commonUpdateSupporter = UpdateSupporterParameterObject.CommonUpdateSupporter;
            var isDualChannelCluster = configurationSupporterExtended.IsDualChannelCluster;
            var deleteList = new List<string>();

            // Snapshot taken before LPDUs are created in the loop; it also serves as the
            // membership set tested when counting a frame's LPDUs.
            var hilLpduList = busCfgLPDU.TopNodes.ToList();

            var elementsWithInvalidPort = new HashSet<IObjectBase>();
            foreach (var hilLPDU in hilLpduList)
            {
                var ecuLpduId = busCfgLPDU.Data.ECULPDUId.GetValue(hilLPDU);

                //If the LPDU exists, verify that FA, TA are set correctly.
                if (commonUpdateSupporter.CorrectECUElementReference(hilLPDU, ecuLpduId, isDualChannelCluster))
                {
                    continue;
                }
                /* If the LPDU does not exist in the new cluster, it might have been renamed, so check if an unambiguous match exists. */
                IEnumerable<IObjectBase> hilFrames = busCfgLPDU.Relations.IsParentOfBusCfgFrame.Children(hilLPDU);
                foreach (var curHilFrame in hilFrames)
                {
                    // First() throws for a hil frame without an ECU frame reference.
                    var curKMFrame = busCfgFrame.Relations.ECUFrameRef.Children(curHilFrame).First();
                    var curOldKMFramePdus = kmFrameOld.Relations.IsChildOfKMatrixLPDU.Children(curKMFrame);

                    var curHilPdus = busCfgFrame.Relations.IsChildOfBusCfgLPDU.Children(curHilFrame);
                    var numberOfPdusToMatch = curHilPdus.Count();

                    foreach (var curHilPdu in curHilPdus)
                    {
                        /*
                         * In clusters with BusCfgCommunicationTask, it is possible that a
                         * BusCfgFrame can have more BusCfgLPDUs than its corresponding KM-frame
                         * has KM-LPDUs. We should ignore BusCfgLPDUs that are not actually
                         * contained in the hil project in this case.
                         */
                        if (hilLpduList.Contains(curHilPdu))
                        {
                            continue;
                        }

                        --numberOfPdusToMatch;
                    }

                    //This implicitly verifies that the reverse is also true
                    if (curOldKMFramePdus.Count() != numberOfPdusToMatch)
                    {
                        continue;
                    }
                    //In this case, the BusCfgFrame exists.
                    var neededBusCfgFrameId = busCfgFrame.Data.ECUFrameId.GetValue(curHilFrame);
                    
                    // A frame whose own ECU frame id is gone is left to the frame update.
                    if (!kmFrameNew.ContainsEntity(neededBusCfgFrameId))
                    {
                        continue;
                    }
                    var newKMFrame = kmFrameNew.GetEntity(neededBusCfgFrameId);
                    IEnumerable<IObjectBase> pdusInTheNewCluster = kmFrameNew.Relations.IsChildOfKMatrixLPDU.Children(newKMFrame);
                    var hilPdusInTheClusterIds = new List<string>(curHilPdus.Count());

                    foreach (var curHilPdu in curHilPdus)
                    {
                        hilPdusInTheClusterIds.Add(busCfgLPDU.Data.ECULPDUId.GetValue(curHilPdu));
                    }

                    //Verify that for every KM-LPDU that exists there is a matching LPDU in the hil project.
                    foreach (var curPduInTheNewCluster in pdusInTheNewCluster)
                    {
                        // KMatrix LPDUs already represented by ECULPDUId are skipped; only the
                        // missing ones are generated and linked.
                        if (hilPdusInTheClusterIds.Contains(idAccKMatrixNew.GetValue(curPduInTheNewCluster)))
                        {
                            continue;
                        }
                        var hilLpdu = commonUpdateSupporter.CreateNewHilLPDU(newKMFrame, curPduInTheNewCluster, curHilFrame, isDualChannelCluster);
                        commonUpdateSupporter.UpdatePDUtoLPDUConnections(curHilFrame, hilLpdu, false, busCfgFrame.Relations.IsChildOfBusCfgLPDU);
                        commonUpdateSupporter.SynchronizeCommonPropertiesBetweenFrameAndLpdus(curHilFrame, busCfgFrame, busCfgLPDU);
                    }
                }
                // Every LPDU that failed the reference check is deleted, whether or not
                // replacements were created. Deletion waits until after the loop so later
                // iterations still see it among the frame's LPDUs.
                deleteList.Add(idAccBusCfg.GetValue(hilLPDU));
            }

            foreach (var id in deleteList)
            {
                busCfgLPDU.Delete(id);
            }

            /*
             * Due to the nature of Task-to-PDU mappings, it is possible that both 
             * the Frame and the LPDUs related to this frame no longer exist in the project.
             * This is handled here ("orphan" OK-LPDUs are removed).
             */
            foreach (var cfgLpdu in busCfgLPDU.TopNodes.ToList())
            {
                if (!busCfgLPDU.Relations.IsParentOfBusCfgFrame.Children(cfgLpdu).Any())
                {
                    busCfgLPDU.Delete(cfgLpdu);
                }
            }

            //remove all redundant OK-LPDU for the second channel in a dual channel cluster after LPDU update
            if (isDualChannelCluster)
            {
                foreach (var cfgFrame in busCfgFrame.TopNodes)
                {
                    var frameId = idAccBusCfg.GetValue(cfgFrame);
                    // The last character of the frame id is the channel letter; frames not ending
                    // in A or B are skipped for each of their LPDUs.
                    var channelIdentifier = frameId[frameId.Length - 1];
                    foreach (var cfgLpdu in busCfgFrame.Relations.IsChildOfBusCfgLPDU.Children(cfgFrame))
                    {
                        var cfgLpduId = busCfgLPDU.Data.ECULPDUId.GetValue(cfgLpdu);
                        if (channelIdentifier == 'A' || channelIdentifier == 'B')
                        {
                            configurationSupporterExtended.SetRelatedLPDUOnTheSecondChannel(cfgLpduId, new StringBuilder(), channelIdentifier.ToString(), cfgLpdu);
                        }
                    }
                }
            }
            UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(elementsWithInvalidPort);

        }
    }
}
