/*
 * Brings the bus-configuration frames in line with a new K-matrix, using the old K-matrix to
 * recognise which elements correspond by FIBEX id. PerformUpdate indexes old K-matrix, new
 * K-matrix and bus-configuration frames by FIBEX id, then handles each bus-configuration frame in
 * a fixed order: drop it if its FIBEX id is gone, rebind it when its ECU frame reference no longer
 * holds, then sync signal instances, signal references, frame content type and LPDUs. Ports found
 * unusable at any step go into one shared invalidHilPorts set, which
 * PortUpdateSupporter.RemoveInvalidPorts clears repeatedly. The reported* string sets ensure each
 * message goes out once per name or name pair for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using TorneTec.Hbc.Data;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter
{
  /// <summary>
  /// Holds the per-frame reconciliation steps; the K-matrix and bus-configuration entity interfaces
  /// and id accessors it uses are not declared in this class and come in through the base class and
  /// its parameter object.
  /// </summary>
  internal class PduUpdateSupporter : AbstractUpdateSupporter
  {
    /// <summary>
    /// Used only after a frame is rebound, to test whether each communication task of the frame's
    /// ports can still carry the frame.
    /// </summary>
    private readonly IdSPACENodeConsistencyChecker configurationConsistencyChecker;
    /// <summary>
    /// Shared helper that checks ECU element references, creates bus-configuration LPDUs and
    /// rewires frame-to-LPDU connections.
    /// </summary>
    private readonly CommonUpdateSupporter commonUpdateSupporter;

    public PduUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject)
      : base(updateSupporterParameterObject)
    {
      // The checker is fetched once here and reused for every frame of an update run.
      configurationConsistencyChecker =
        UpdateSupporterParameterObject.ConfigurationManager.GetdSPACENodeConsistencyChecker();
      commonUpdateSupporter = UpdateSupporterParameterObject.CommonUpdateSupporter;
    }

    /// <summary>
    /// pendingSignalInstancesForReAssign is filled, not read, here: AddNewTxSignalInstancesToFrame
    /// adds new K-matrix signal instance ids as keys, with the ECU port ids that should receive
    /// them as values.
    /// </summary>
    internal void PerformUpdate(IDictionary<string, ICollection<string>> pendingSignalInstancesForReAssign)
    {
      var isDualChannel = configurationSupporterExtended.IsDualChannelCluster;
      // First() requires at least one cluster top node; this node is passed on so
      // UpdateFrameContentType can read the cluster's XCP master node id.
      var busCfgClusterTopNode = busCfgEntities.Cluster.TopNodes.First();
      var busCfgFrameIfc = busCfgEntities.Frame;
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      var kMatrixFrameIfcOld = kMatrixEntitiesOld.Frame;
      // The id of the first bus-configuration ECU top node, passed on as the node id when obsolete
      // signal instances are removed from simulation or monitoring.
      var tornetecEcuId = idAccBusCfg.GetValue(busCfgEntities.ECU.TopNodes.First());
      // Ports collected here over all frames and steps; they are removed through
      // PortUpdateSupporter at several points and a final time at the end.
      var invalidHilPorts = new HashSet<IObjectBase>();
      // Several K-matrix frames can share one FIBEX id, so each key maps to a set of frames rather
      // than to one frame.
      var oldKMatrixFramesMap = new Dictionary<string, HashSet<IObjectBase>>();
      foreach (var topNode in kMatrixFrameIfcOld.TopNodes)
      {
        var fibexId = fibexIdAccKMatrixOld.GetValue(topNode);
        FillDictionary(topNode, fibexId, oldKMatrixFramesMap);
      }

      // Same grouping for the new K-matrix; a FIBEX id missing here means the frame no longer
      // exists in the new K-matrix.
      var newKMatrixFramesMap = new Dictionary<string, HashSet<IObjectBase>>();
      foreach (var topNode in kMatrixFrameIfcNew.TopNodes)
      {
        var fibexId = fibexIdAccKMatrixNew.GetValue(topNode);
        FillDictionary(topNode, fibexId, newKMatrixFramesMap);
      }

      // Bus-configuration frames are grouped by the FIBEX id of the ECU frame they reference, read
      // with the old K-matrix accessor, so frames built against the same old frame end up under
      // the same key.
      var hilFramesMap = new Dictionary<string, HashSet<IObjectBase>>();
      foreach (var topNode in busCfgFrameIfc.TopNodes)
      {
        // First() requires every bus-configuration frame to have an ECU frame reference.
        var ecuFrame = busCfgFrameIfc.Relations.ECUFrameRef.Children(topNode).First();
        var fibexId = fibexIdAccKMatrixOld.GetValue(ecuFrame);
        FillDictionary(topNode, fibexId, hilFramesMap);
      }

      // Each set records names already reported, so Add returning false suppresses a repeat
      // message for the same frame, signal or name pair.
      var reportedDisconnectedFrames = new HashSet<string>();
      var reportedDeletedFrames = new HashSet<string>();
      var reportedRemovedSignalInstances = new HashSet<string>();
      var reportedRescheduledFrames = new HashSet<string>();
      var reportedFailedRescheduledFrames = new HashSet<string>();
      // The top nodes are copied to a list before the loop body changes ids and relations of these
      // frames.
      var busCfgTopFrames = busCfgFrameIfc.TopNodes.ToList();
      foreach (var busCfgFrame in busCfgTopFrames)
      {
        var busCfgFrameShortName = shortNameAccBusCfg.GetValue(busCfgFrame);
        var ecuFrame = busCfgFrameIfc.Relations.ECUFrameRef.Children(busCfgFrame).First();
        var fibexId = fibexIdAccKMatrixOld.GetValue(ecuFrame);
        // A frame whose FIBEX id is absent from the new K-matrix has all its ports marked invalid
        // and gets no further processing.
        if (!ReferencedKMatrixFrameStillExists(invalidHilPorts, busCfgFrame, fibexId, newKMatrixFramesMap,
                                               busCfgFrameShortName, reportedDeletedFrames))
        {
          continue;
        }

        // Passed by ref: when the ECU reference had to be rebound, it comes back holding the id of
        // the chosen new K-matrix frame.
        var ecuFrameId = busCfgFrameIfc.Data.ECUFrameId.GetValue(busCfgFrame);
        if (!TryToChangeFrameSchedule(reportedDisconnectedFrames, reportedRescheduledFrames,
                                      reportedFailedRescheduledFrames, invalidHilPorts, hilFramesMap,
                                      busCfgFrame, isDualChannel, busCfgFrameShortName, newKMatrixFramesMap,
                                      fibexId, oldKMatrixFramesMap, ref ecuFrameId))
        {
          continue;
        }

        // kmf is the new K-matrix frame this bus-configuration frame now refers to; all following
        // steps compare against it.
        var kmf = kMatrixFrameIfcNew.GetEntity(ecuFrameId);
        // Order matters: new transmitted signal instances are recorded first, obsolete ones
        // removed next, and only then are the remaining instances re-pointed at their new signals.
        AddNewTxSignalInstancesToFrame(pendingSignalInstancesForReAssign, busCfgFrame, kmf);
        RemoveDepricatedSignalInstancesFromFrame(reportedRemovedSignalInstances, tornetecEcuId, busCfgFrame,
                                                 kmf, invalidHilPorts);
        UpdateSignalInstanceReferences(isDualChannel, kmf, busCfgFrame, invalidHilPorts,
                                       reportedSignalInstances : reportedRemovedSignalInstances);
        // The && short-circuits, so deleted frames skip the content-type check. When
        // UpdateFrameContentType returns true the frame has been handled as no longer usable, and
        // LPDU sync and payload settings are skipped.
        if (!busCfgFrameIfc.Data.IsDeleted.GetValue(busCfgFrame) &&
            !UpdateFrameContentType(reportedDeletedFrames, busCfgFrameShortName, invalidHilPorts, busCfgFrame,
                                    busCfgClusterTopNode, kmf))
        {
          AssurePDU2LPDUConsistency(kmf, busCfgFrame, isDualChannel);
          // The payload-length manipulation property is set once for each pair of this frame and
          // one of its ports.
          foreach (var topPort in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame))
          {
            configurationSupporterExtended.SetPayloadLengthManipulationProperty(
              idAccBusCfg.GetValue(busCfgFrame), idAccBusCfg.GetValue(topPort));
          }
        }
      }

      // Final flush, covering ports marked invalid by UpdateFrameContentType, which does not
      // remove them itself.
      UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidHilPorts);
    }

    /// <summary>
    /// Returns true when the frame's ECU reference still holds or a replacement frame was found and
    /// applied. On false, every port of the frame has been marked invalid and removed, and
    /// PerformUpdate skips the frame. busCfgFramesByFibexId is the bus-configuration frame map
    /// built in PerformUpdate.
    /// </summary>
    private bool TryToChangeFrameSchedule(HashSet<string> reportedDisconnectedFrames,
                                          HashSet<string> reportedRescheduledFrames,
                                          HashSet<string> reportedFailedRescheduledFrames,
                                          HashSet<IObjectBase> invalidHilPorts,
                                          Dictionary<string, HashSet<IObjectBase>> busCfgFramesByFibexId,
                                          IObjectBase hilFrame, bool isDualChannel, string busCfgFrameShortName,
                                          Dictionary<string, HashSet<IObjectBase>> newKMatrixFramesByFibexId,
                                          string oldKmatrixFrameId,
                                          Dictionary<string, HashSet<IObjectBase>> oldKmatrixFramesByFibexId,
                                          ref string ecuFrameId)
    {
      var busCfgSignalInstanceIfc = busCfgEntities.SignalInstance;
      var busCfgAbstractPortIfc = busCfgEntities.AbstractPort;
      var busCfgOutPortIfc = busCfgEntities.OutPort;
      var busCfgInPortIfc = busCfgEntities.InPort;
      var busCfgChannelIfc = busCfgEntities.Channel;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var kMatrixChannelNewIfc = kMatrixEntitiesNew.Channel;
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      var kMatrixInPortIfcNew = kMatrixEntitiesNew.InPort;
      var kMatrixOutPortIfcNew = kMatrixEntitiesNew.OutPort;
      var kMatrixAbstractPortIfcNew = kMatrixEntitiesNew.AbstractPort;
      var kMatrixFrameIfcOld = kMatrixEntitiesOld.Frame;
      var kMatrixInPortIfcOld = kMatrixEntitiesOld.InPort;
      var kMatrixOutPortIfcOld = kMatrixEntitiesOld.OutPort;
      var kMatrixChannelOldIfc = kMatrixEntitiesOld.Channel;
      // 'Q' marks that no channel was determined: either the cluster is single-channel or the
      // frame has no port.
      var channelName = GetChannelNameOfConnectedChannel(isDualChannel, hilFrame);
      // When CorrectECUElementReference returns true there is nothing to reschedule: the whole
      // block is skipped and ecuFrameId is left unchanged.
      if (!commonUpdateSupporter.CorrectECUElementReference(hilFrame, ecuFrameId, isDualChannel))
      {
        if (reportedRescheduledFrames.Add(busCfgFrameShortName))
          sendMessageDelegate(MessageIDList.MsgU1617, MessagePriority.Low, this, busCfgFrameShortName);
        // These lookups rely on the key being present in all three maps: the caller has checked
        // the new map, and the old and bus-configuration maps were built from this same reference.
        // The sets are copied so candidates can be removed without changing the shared maps.
        var oldFrameKMatrices = new List<IObjectBase>(oldKmatrixFramesByFibexId[oldKmatrixFrameId]);
        var newKMatrixFrames = new List<IObjectBase>(newKMatrixFramesByFibexId[oldKmatrixFrameId]);
        var busCfgFramesUsingSameRefframe = new List<IObjectBase>(busCfgFramesByFibexId[oldKmatrixFrameId]);
        IObjectBase frameToUseInBusCfg = null;
        // Simple case: exactly one old frame, one new frame and one bus-configuration frame share
        // the FIBEX id, so the single new frame is the match.
        if (oldFrameKMatrices.Count == newKMatrixFrames.Count && newKMatrixFrames.Count == busCfgFramesUsingSameRefframe.Count && busCfgFramesUsingSameRefframe.Count == 1)
        {
          frameToUseInBusCfg = newKMatrixFrames[0];
        }
        else
        {
          // A K-matrix frame only counts as taken once channelsRequired bus-configuration frames
          // still validly reference it. For example, with dual channel, 2 references are needed
          // before the frame leaves the candidate lists.
          var channelsRequired = isDualChannel ? 2 : 1;
          var targetObjectToRequiredChannelCountMap = new Dictionary<IObjectBase, int>();
          // Every bus-configuration frame sharing the FIBEX id whose own reference still holds is
          // removed from the candidates, and the frame it references is counted toward being taken
          // in the old and new lists.
          foreach (var brokenHilFrame in busCfgFramesUsingSameRefframe.ToList())
          {
            var currentEcuFrameId = busCfgFrameIfc.Data.ECUFrameId.GetValue(brokenHilFrame);
            if (commonUpdateSupporter.CorrectECUElementReference(brokenHilFrame, currentEcuFrameId, isDualChannel))
            {
              RemoveElementWithId(busCfgFramesUsingSameRefframe, idAccBusCfg.GetValue(brokenHilFrame));
              // Matching by the bus-configuration frame's stored ECU frame id; null when no old
              // candidate has that id.
              var refFrameInOldKMatrix = GetElementWithId(oldFrameKMatrices, currentEcuFrameId);
              if (refFrameInOldKMatrix != null)
              {
                if (!targetObjectToRequiredChannelCountMap.ContainsKey(refFrameInOldKMatrix))
                  targetObjectToRequiredChannelCountMap.Add(refFrameInOldKMatrix, 0);
                
                // Example with dual channel: the first valid reference to old frame X sets its
                // count to 1 and X stays a candidate; the second sets it to 2 and X is removed.
                targetObjectToRequiredChannelCountMap[refFrameInOldKMatrix]++;
                if (targetObjectToRequiredChannelCountMap[refFrameInOldKMatrix] == channelsRequired)
                {
                  RemoveElementWithId(oldFrameKMatrices, currentEcuFrameId);
                }
              }

              // The count map is keyed by object, so old and new frame objects with the same id
              // are counted separately.
              var refFrameInNewKMatrix = GetElementWithId(newKMatrixFrames, currentEcuFrameId);
              if (refFrameInNewKMatrix != null)
              {
                if (!targetObjectToRequiredChannelCountMap.ContainsKey(refFrameInNewKMatrix))
                  targetObjectToRequiredChannelCountMap.Add(refFrameInNewKMatrix, 0);

                targetObjectToRequiredChannelCountMap[refFrameInNewKMatrix]++;
                if (targetObjectToRequiredChannelCountMap[refFrameInNewKMatrix] == channelsRequired)
                {
                  RemoveElementWithId(newKMatrixFrames, currentEcuFrameId);
                }
              }
            }
          }

          // Single-channel only: an old frame whose id still exists in the new K-matrix is dropped
          // from both lists under that id, leaving frames whose ids changed.
          foreach (var oldFrameKMatrix in oldFrameKMatrices.ToList())
          {
            if (kMatrixFrameIfcNew.ContainsEntity(idAccKMatrixOld.GetValue(oldFrameKMatrix)) && !isDualChannel)
            {
              RemoveElementWithId(oldFrameKMatrices, idAccKMatrixOld.GetValue(oldFrameKMatrix));
              RemoveElementWithId(newKMatrixFrames, idAccKMatrixOld.GetValue(oldFrameKMatrix));
            }
          }

          // Dual-channel with a known channel: in each of the three lists, frames with neither an
          // out-port nor an in-port on channelName are dropped.
          if (isDualChannel && !channelName.Equals('Q'))
          {
            foreach (var frameList in new[] {oldFrameKMatrices, newKMatrixFrames, busCfgFramesUsingSameRefframe})
            {
              // frameList.Equals compares list references here, so each list is paired with its
              // own entity interfaces: old K-matrix, new K-matrix, or bus-configuration relations
              // for the third list.
              var kMatrixOutPortIfc = frameList.Equals(oldFrameKMatrices) ? kMatrixOutPortIfcOld : kMatrixOutPortIfcNew;
              var kMatrixInPortIfc = frameList.Equals(oldFrameKMatrices) ? kMatrixInPortIfcOld : kMatrixInPortIfcNew;
              var kMatrixFrameIfc = frameList.Equals(oldFrameKMatrices) ? kMatrixFrameIfcOld : kMatrixFrameIfcNew;

              var outPortIfc = frameList.Equals(busCfgFramesUsingSameRefframe)
                                 ? busCfgFrameIfc.Relations.IsChildOfBusCfgOutPort
                                 : kMatrixFrameIfc.Relations.IsChildOfKMatrixOutPort;
              var inPortIfc = frameList.Equals(busCfgFramesUsingSameRefframe)
                                ? busCfgFrameIfc.Relations.IsChildOfBusCfgInPort
                                : kMatrixFrameIfc.Relations.IsChildOfKMatrixInPort;
              var channelIfc = frameList.Equals(oldFrameKMatrices) ? kMatrixChannelOldIfc : kMatrixChannelNewIfc;
              var channelNameAccessor = frameList.Equals(busCfgFramesUsingSameRefframe)
                                          ? busCfgChannelIfc.Data.FlexRayChannelName
                                          : channelIfc.Data.FlexRayChannelName;
              var childrenOutPortChannelRelationAccessor = frameList.Equals(busCfgFramesUsingSameRefframe)
                                            ? busCfgOutPortIfc.Relations.IsChildOfBusCfgChannel
                                            : kMatrixOutPortIfc.Relations.IsChildOfKMatrixChannel;
              var childrenInPortChannelRelationAccessor = frameList.Equals(busCfgFramesUsingSameRefframe)
                                           ? busCfgInPortIfc.Relations.IsChildOfBusCfgChannel
                                           : kMatrixInPortIfc.Relations.IsChildOfKMatrixChannel;

              // The bus-configuration list overrides the K-matrix id accessor with its own.
              var wantedIdAccessor = frameList.Equals(oldFrameKMatrices) ? idAccKMatrixOld : idAccKMatrixNew;
              wantedIdAccessor = frameList.Equals(busCfgFramesUsingSameRefframe) ? idAccBusCfg : wantedIdAccessor;
              // Iterating a copy because frames are removed from frameList inside the loop.
              foreach (var refFrameInFrameCollection in frameList.ToList())
              {
                // A frame stays when any out-port is on the channel; in-ports are checked only if
                // no out-port matched.
                var refFrameIsNotOnChannel = true;
                foreach (var outPort in outPortIfc.Children(refFrameInFrameCollection))
                {
                  // First() and .Value require each port to have a channel and that channel to
                  // have a FlexRay channel name.
                  var channelUsedByOutport = channelNameAccessor
                  .GetValue(childrenOutPortChannelRelationAccessor.Children(outPort).First()).Value;
                  if (channelUsedByOutport.Equals(channelName))
                  {
                    refFrameIsNotOnChannel = false;
                    break;
                  }
                }

                if (refFrameIsNotOnChannel)
                {
                  foreach (var inPort in inPortIfc.Children(refFrameInFrameCollection))
                  {
                    var channelUsedByInport = channelNameAccessor
                                              .GetValue(childrenInPortChannelRelationAccessor.Children(inPort).First()).Value;
                    if (channelUsedByInport.Equals(channelName))
                    {
                      refFrameIsNotOnChannel = false;
                      break;
                    }
                  }
                }

                if (refFrameIsNotOnChannel)
                {
                  RemoveElementWithId(frameList, wantedIdAccessor.GetValue(refFrameInFrameCollection));
                }
              }
            }
          }

          // If filtering leaves exactly one bus-configuration frame and one new frame, they are
          // paired; this can override a choice made earlier.
          if (busCfgFramesUsingSameRefframe.Count == 1 && newKMatrixFrames.Count == 1)
          {
            frameToUseInBusCfg = newKMatrixFrames[0];
          }

          // With two new candidates left, both lists keep only frames with base cycle 0 and cycle
          // repetition 1, the FlexRay setting for sending in every cycle.
          if (newKMatrixFrames.Count == 2)
          {
            // Frames are removed from frameList during the loop below, which iterates a copy.
            foreach (var frameList in new[] {oldFrameKMatrices, newKMatrixFrames})
            {
              var baseCycleAccessor = frameList.Equals(oldFrameKMatrices) ? kMatrixFrameIfcOld.Data.BaseCycle : kMatrixFrameIfcNew.Data.BaseCycle;
              var cycleRepetitionAccessor = frameList.Equals(oldFrameKMatrices) ? kMatrixFrameIfcOld.Data.CycleRepetition : kMatrixFrameIfcNew.Data.CycleRepetition;
              var wantedIdAccessor = frameList.Equals(oldFrameKMatrices) ? idAccKMatrixOld : idAccKMatrixNew;
              foreach (var kmatrixFrame in frameList.ToList())
              {
                if (baseCycleAccessor.GetValue(kmatrixFrame) == 0 && cycleRepetitionAccessor.GetValue(kmatrixFrame) == 1)
                  continue;

                RemoveElementWithId(frameList, wantedIdAccessor.GetValue(kmatrixFrame));
              }
            }

            // Still two old and two new frames: the slot choice below is only made when every
            // out-port of all four frames belongs to one and the same ECU.
            if (oldFrameKMatrices.Count == 2 && newKMatrixFrames.Count == 2)
            {
              // Cleared when an out-port has no ECU or names a different ECU than the first one
              // seen. The breaks below then leave all three loops.
              var singleSlotUsageDetected = true;
              IObjectBase driverECU = null;
              foreach (var frameList in new[] {oldFrameKMatrices, newKMatrixFrames})
              {
                var kMatrixFrameIfc = frameList.Equals(oldFrameKMatrices) ? kMatrixFrameIfcOld : kMatrixFrameIfcNew;
                var kMatrixOutportIfc = frameList.Equals(oldFrameKMatrices) ? kMatrixOutPortIfcOld : kMatrixOutPortIfcNew;
                var wantedIdAccessor = frameList.Equals(oldFrameKMatrices) ? idAccKMatrixOld : idAccKMatrixNew;
                foreach (var frame in frameList)
                {
                  foreach (var outport in kMatrixFrameIfc.Relations.IsChildOfKMatrixOutPort.Children(frame))
                  {
                    var relatedECU = kMatrixOutportIfc.Relations.IsChildOfKMatrixECU.Children(outport).FirstOrDefault();
                    if (relatedECU == null)
                    {
                      singleSlotUsageDetected = false;
                      break;
                    }

                    if (driverECU == null)
                    {
                      driverECU = relatedECU;
                    }
                    else
                    {
                      // ECU ids are compared as strings through the current list's accessor.
                      if (!wantedIdAccessor.GetValue(driverECU).Equals(wantedIdAccessor.GetValue(relatedECU)))
                      {
                        singleSlotUsageDetected = false;
                        break;
                      }
                    }
                  }

                  if (!singleSlotUsageDetected)
                  {
                    break;
                  }
                }

                if (!singleSlotUsageDetected)
                {
                  break;
                }
              }

              // The new frame is chosen by relative slot position. desc ends up true when the
              // connected old frame has the lower or equal slot of the two, and then the new frame
              // with the lower slot is taken. Example: old slots 10 and 20 with connected 20 gives
              // desc false; new slots 15 and 30 then pick the frame in slot 30.
              if (singleSlotUsageDetected)
              {
                var firstFrameOnBusCfgSide = busCfgFrameIfc.Relations.ECUFrameRef.Children(hilFrame).First();
                // .Value requires every involved frame to have a slot id.
                var slotPosOfConnectedFrame = kMatrixFrameIfcOld.Data.SlotId.GetValue(firstFrameOnBusCfgSide).Value;
                var firstOldSlotId = kMatrixFrameIfcOld.Data.SlotId.GetValue(oldFrameKMatrices[0]).Value;
                var secondOldSlotId = kMatrixFrameIfcOld.Data.SlotId.GetValue(oldFrameKMatrices[1]).Value;
                bool desc;
                if (slotPosOfConnectedFrame == firstOldSlotId)
                {
                  desc = firstOldSlotId < secondOldSlotId;
                }
                else
                {
                  desc = firstOldSlotId >= secondOldSlotId;
                }

                var firstNewSlotId = kMatrixFrameIfcNew.Data.SlotId.GetValue(newKMatrixFrames[0]).Value;
                var secondNewSlotId = kMatrixFrameIfcNew.Data.SlotId.GetValue(newKMatrixFrames[1]).Value;
                if (desc)
                {
                  frameToUseInBusCfg = firstNewSlotId < secondNewSlotId ? newKMatrixFrames[0] : newKMatrixFrames[1];
                }
                else
                {
                  frameToUseInBusCfg = firstNewSlotId < secondNewSlotId ? newKMatrixFrames[1] : newKMatrixFrames[0];
                }
              }
            }
          }
        }

        // Each port of this frame must have its matching new K-matrix ECU port as a parent of the
        // chosen frame. Otherwise the port is marked invalid, and one message is sent per frame
        // and ECU name pair; the message id depends on whether the port is an out-port.
        if (frameToUseInBusCfg != null)
        {
          foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(hilFrame))
          {
            // GetEntity is given the port's stored ECU port id, so that id must exist in the new
            // K-matrix.
            var correspondingEcuPort = kMatrixAbstractPortIfcNew.GetEntity(busCfgAbstractPortIfc.Data.ECUPortId.GetValue(port));
            if (!kMatrixAbstractPortIfcNew.Relations.IsParentOfKMatrixFrame.Children(correspondingEcuPort)
                                       .Contains(frameToUseInBusCfg))
            {
              if (invalidHilPorts.Add(port))
              {
                var ecuShortName = shortNameAccKMatrixNew.GetValue(kMatrixAbstractPortIfcNew.Relations.IsChildOfKMatrixECU.Children(correspondingEcuPort).First());
                var frameShortName = shortNameAccKMatrixNew.GetValue(frameToUseInBusCfg);
                if (reportedDisconnectedFrames.Add(frameShortName + ecuShortName))
                  sendMessageDelegate(busCfgOutPortIfc.CanHandleEntity(port) ? MessageIDList.MsgU1624 : MessageIDList.MsgU1625, MessagePriority.Low, this, frameShortName,
                                      ecuShortName);
              }
            }
          }

          // If every port is invalid, nothing can carry the frame and the candidate is dropped.
          // All() on an empty sequence is true, so a frame with no ports is dropped as well.
          if (busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(hilFrame).All(invalidHilPorts.Contains))
          {
            frameToUseInBusCfg = null;
          }
        }

        // The frame's transmission-mode timing is moved to the new frame by keeping the part after
        // the last '_'. Example: "F1_TM_0" with new frame id "F7" becomes "F7_TM_0". If that
        // timing is missing from the new K-matrix, the candidate is rejected. A null timing id
        // skips this check.
        if (frameToUseInBusCfg != null)
        {
          var transmissionModeTimingId =
            busCfgFrameIfc.Data.DefaultTransmissionModeTimingId.GetValue(hilFrame);
          if (transmissionModeTimingId != null)
          {
            // An id without '_' is kept whole as the suffix, because Split then returns a single
            // element.
            var transmissionModeTimingSuffix = transmissionModeTimingId.Split('_').Last();
            var wantedTransmissionModeTimingId = idAccKMatrixNew.GetValue(frameToUseInBusCfg) +
                                                 "_TM_" +
                                                 transmissionModeTimingSuffix;
            if (!kMatrixEntitiesNew.TransmissionModeTiming.ContainsEntity(wantedTransmissionModeTimingId))
            {
              frameToUseInBusCfg = null;
            }
            else
            {
              busCfgFrameIfc.Data.DefaultTransmissionModeTimingId.SetValue(hilFrame, wantedTransmissionModeTimingId);
            }
          }
        }

        // The bus-configuration id is the new K-matrix frame id, with the channel letter appended
        // in dual-channel clusters when it is 'A' or 'B'. Example: "F7" on channel B becomes
        // "F7B".
        if (frameToUseInBusCfg != null)
        {
          var newBusCfgId = idAccKMatrixNew.GetValue(frameToUseInBusCfg);
          if (isDualChannel)
          {
            if (channelName == 'A' || channelName == 'B')
            {
              newBusCfgId += channelName;
            }
          }

          // UpdateId is called only when the id actually changes.
          if (!idAccBusCfg.GetValue(hilFrame).Equals(newBusCfgId))
          {
            busCfgFrameIfc.UpdateId(hilFrame, newBusCfgId);
          }

          // ECUFrameId stores the plain K-matrix id, without the channel letter.
          busCfgFrameIfc.Data.ECUFrameId.SetValue(hilFrame, idAccKMatrixNew.GetValue(frameToUseInBusCfg));
          // Signal instances are re-pointed using the same channel-letter rule; an instance with
          // no FIBEX-id match in the chosen frame keeps its ids.
          foreach (var hilSignalInstance in busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(hilFrame))
          {
            var refKmatrixSignalInstance = busCfgSignalInstanceIfc.Relations.ECUSignalInstanceRef.Children(hilSignalInstance).First();
            var correspondingKmatrixSignalInstance = TryToGetNewKMatrixSignalInstance(refKmatrixSignalInstance, frameToUseInBusCfg);
            if (correspondingKmatrixSignalInstance != null)
            {
              var busCfgSignalInstanceId = idAccKMatrixNew.GetValue(correspondingKmatrixSignalInstance);
              if (isDualChannel)
              {
                if (channelName == 'A' || channelName == 'B')
                {
                  busCfgSignalInstanceId += channelName;
                }
              }
              busCfgSignalInstanceIfc.UpdateId(hilSignalInstance, busCfgSignalInstanceId);
              busCfgSignalInstanceIfc.Data.ECUSignalInstanceId.SetValue(hilSignalInstance, idAccKMatrixNew.GetValue(correspondingKmatrixSignalInstance));
            }
          }

          // After rebinding, each communication task of each port is checked against the new
          // frame. For an incompatible task a message is sent and the port's signal instances are
          // removed from it. The task list is copied before these removal calls.
          foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(hilFrame))
          {
            foreach (var hilTask in busCfgAbstractPortIfc.Relations.IsChildOfBusCfgCommunicationTask.Children(port)
                                                      .ToList())
            {
              if (!configurationConsistencyChecker.IsFrameWithTaskCompatible(idAccBusCfg.GetValue(hilFrame),
                                                                             idAccBusCfg.GetValue(hilTask),
                                                                             idAccBusCfg.GetValue(port), false,
                                                                             frameToUseInBusCfg, kMatrixEntitiesNew))
              {
                sendMessageDelegate(MessageIDList.MsgU1619, MessagePriority.Low, this, busCfgFrameShortName,
                                    shortNameAccBusCfg.GetValue(hilTask));
                foreach (var signalInstance in busCfgAbstractPortIfc.Relations.IsParentOfBusCfgSignalInstance.Children(port))
                {
                  configurationSupporterExtended.RemoveSignalFromTask(
                    idAccBusCfg.GetValue(hilTask), idAccBusCfg.GetValue(signalInstance),
                    idAccBusCfg.GetValue(port));
                }
              }
            }
          }
        }
        else
        {
          // Failure path: message once per frame, mark all its ports invalid, remove them at once
          // and return false.
          if (reportedFailedRescheduledFrames.Add(busCfgFrameShortName))
            sendMessageDelegate(MessageIDList.MsgU1618, MessagePriority.Low, this, busCfgFrameShortName);
          foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(hilFrame))
          {
            invalidHilPorts.Add(port);
          }

          UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidHilPorts);
          return false;
        }
        // Hands the chosen new frame id back to PerformUpdate through the ref parameter.
        ecuFrameId = idAccKMatrixNew.GetValue(frameToUseInBusCfg);
      }

      // Also reached on success, removing ports marked invalid while the chosen frame was checked
      // against each port.
      UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidHilPorts);
      return true;
    }

    /// <summary>
    /// Compares the signal instances of the new K-matrix frame with those of the bus-configuration
    /// frame by FIBEX id. Unknown ones are queued in pendingSignalInstancesForReAssign for the
    /// frame's first out-port. Known ones whose K-matrix id changed get their stored ECU signal
    /// instance id updated.
    /// </summary>
    private void AddNewTxSignalInstancesToFrame(
      IDictionary<string, ICollection<string>> pendingSignalInstancesForReAssign,
      IObjectBase hilFrame, IObjectBase kmatrixFrameNew)
    {
      var kMatrixSignalInstanceIfcOld = kMatrixEntitiesOld.SignalInstance;
      var busCfgOutPortIfc = busCfgEntities.OutPort;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      var busCfgSignalInstanceIfc = busCfgEntities.SignalInstance;
      // FIBEX ids of the bus-configuration frame's current instances, read through their
      // references into the old K-matrix.
      var involvedTxFibexIds =
        busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(hilFrame).Select(
          signalInstance =>
          fibexIdAccKMatrixOld.GetValue(busCfgSignalInstanceIfc.Relations.ECUSignalInstanceRef.Children(signalInstance).First())).ToList();

      foreach (var kmatrixSignalInstanceNew in kMatrixFrameIfcNew.Relations.IsParentOfKMatrixSignalInstance.Children(
        kmatrixFrameNew))
      {
        var kmatrixSignalInstanceIdNew = idAccKMatrixNew.GetValue(kmatrixSignalInstanceNew);
        var fibexIdNew = fibexIdAccKMatrixNew.GetValue(kmatrixSignalInstanceNew);
        // A FIBEX id not yet present in the bus-configuration frame means a new signal instance
        // for this frame.
        if (!involvedTxFibexIds.Contains(fibexIdNew))
        {
          // The key is added even when the frame has no out-port, in which case its port list
          // stays empty.
          if (!pendingSignalInstancesForReAssign.ContainsKey(kmatrixSignalInstanceIdNew))
          {
            pendingSignalInstancesForReAssign.Add(kmatrixSignalInstanceIdNew, new List<string>(2));
          }

          // Only the first out-port's ECU port id is recorded; in-port-only frames add no port.
          var busCfgOutPorts = busCfgFrameIfc.Relations.IsChildOfBusCfgOutPort.Children(hilFrame);
          if (busCfgOutPorts.Any())
          {
            var ecuPortId = busCfgOutPortIfc.Data.ECUPortId.GetValue(busCfgOutPorts.First());
            if (!pendingSignalInstancesForReAssign[kmatrixSignalInstanceIdNew].Contains(ecuPortId))
              pendingSignalInstancesForReAssign[kmatrixSignalInstanceIdNew].Add(ecuPortId);
          }
        }
        else
        {
          // The FIBEX id is already known; an id absent from the old K-matrix means the instance
          // was renamed, so the first bus-configuration instance with that FIBEX id gets the new
          // id.
          if (!kMatrixSignalInstanceIfcOld.ContainsEntity(kmatrixSignalInstanceIdNew))
          {
            foreach (var signalInstance in busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(hilFrame))
            {
              var refKmatrixInstanceOld =
                busCfgSignalInstanceIfc.Relations.ECUSignalInstanceRef.Children(signalInstance).First();
              if (
                fibexIdNew.Equals(
                  fibexIdAccKMatrixOld.GetValue(refKmatrixInstanceOld)))
              {
                busCfgSignalInstanceIfc.Data.ECUSignalInstanceId.SetValue(signalInstance, kmatrixSignalInstanceIdNew);
                break;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Collects bus-configuration signal instances of the frame whose FIBEX id no longer occurs in
    /// the new K-matrix frame, each with its ports that are not already invalid, then removes each
    /// one from the configuration.
    /// </summary>
    private void RemoveDepricatedSignalInstancesFromFrame(HashSet<string> reportedRemovedSignalInstances,
                                                          string dSPACEECUNodeId,
                                                          IObjectBase hilFrame, IObjectBase kmatrixFrameNew,
                                                          HashSet<IObjectBase> invalidHilPorts)
    {
      var busCfgFrameIfc = busCfgEntities.Frame;
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      var busCfgSigInstanceIfc = busCfgEntities.SignalInstance;
      // Set of FIBEX ids present in the new frame, used for membership tests.
      var fibexIdsInTargetKMatrixFrame = new HashSet<string>(
        kMatrixFrameIfcNew.Relations.IsParentOfKMatrixSignalInstance.Children(kmatrixFrameNew).Select(
          el => fibexIdAccKMatrixNew.GetValue(el)));
      var obsoleteBusCfgSigInstances = new Dictionary<string, HashSet<IObjectBase>>();
      foreach (var signalInstance in busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(hilFrame))
      {
        var refKmatrixSignalInstance =
          busCfgSigInstanceIfc.Relations.ECUSignalInstanceRef.Children(signalInstance).First();
        var fibIdOldRef = fibexIdAccKMatrixOld.GetValue(refKmatrixSignalInstance);
        // Instance keys are bus-configuration ids, so each obsolete instance is recorded once even
        // if it appears twice.
        if (!fibexIdsInTargetKMatrixFrame.Contains(fibIdOldRef))
        {
          var busCfgSignalInstanceIdToDelete = idAccBusCfg.GetValue(signalInstance);
          if (!obsoleteBusCfgSigInstances.ContainsKey(busCfgSignalInstanceIdToDelete))
          {
            obsoleteBusCfgSigInstances.Add(busCfgSignalInstanceIdToDelete, new HashSet<IObjectBase>());
            foreach (var abstractPort in busCfgSigInstanceIfc.Relations.IsChildOfBusCfgAbstractPort.Children(signalInstance))
            {
              // Ports already marked invalid are left out, so no per-signal removal is issued for
              // them.
              if (!invalidHilPorts.Contains(abstractPort))
              {
                obsoleteBusCfgSigInstances[busCfgSignalInstanceIdToDelete].Add(abstractPort);
              }
            }
          }
        }
      }

      foreach (var obsoleteSignalInstance in obsoleteBusCfgSigInstances.Keys)
      {
        RemoveDepricatedSignalInstanceFromConfiguration(reportedRemovedSignalInstances, dSPACEECUNodeId, 
                                                        obsoleteBusCfgSigInstances,
                                                        obsoleteSignalInstance);
      }
    }

    /// <summary>
    /// Reports the removal once per signal and old frame short-name pair, removes the signal from
    /// simulation or monitoring on each recorded port, and reassigns the frame to its ports' tasks
    /// if the frame has no signal instances left.
    /// </summary>
    private void RemoveDepricatedSignalInstanceFromConfiguration(HashSet<string> reportedRemovedSignalInstances,
                                                                 string dSPACEECUNodeId,
                                                                 Dictionary<string, HashSet<IObjectBase>>
                                                                   obsoleteBusCfgSigInstances,
                                                                 string busCfgSignalInstanceIdToDelete)
    {
      var busCfgAbstractPortIfc = busCfgEntities.AbstractPort;
      var kMatrixSignalInstanceIfcOld = kMatrixEntitiesOld.SignalInstance;
      var busCfgSigInstanceIfc = busCfgEntities.SignalInstance;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var busCfgSigInstanceToRemove =
        busCfgSigInstanceIfc.TryToGetEntity(busCfgSignalInstanceIdToDelete);
      // Nothing is done if no instance with this id exists.
      if (busCfgSigInstanceToRemove == null)
        return;

      // The frame, the referenced K-matrix instance and the signal are resolved before the removal
      // calls below; First() requires each of these relations to be set.
      var busCfgFrame = busCfgSigInstanceIfc.Relations.IsChildOfBusCfgFrame.Children(busCfgSigInstanceToRemove).First();
      var refKMatrixSignalInstance =
        busCfgSigInstanceIfc.Relations.ECUSignalInstanceRef.Children(busCfgSigInstanceToRemove).First();
      var refKMatrixSignal =
        kMatrixSignalInstanceIfcOld.Relations.IsChildOfKMatrixSignal.Children(refKMatrixSignalInstance).First();
      var refEcuFrame = busCfgFrameIfc.Relations.ECUFrameRef.Children(busCfgFrame).First();
      var signalShortName = shortNameAccKMatrixOld.GetValue(refKMatrixSignal);
      var oldEcuFrameShortName = shortNameAccKMatrixOld.GetValue(refEcuFrame);
      if (reportedRemovedSignalInstances.Add(signalShortName + oldEcuFrameShortName))
        sendMessageDelegate(MessageIDList.MsgU1614, MessagePriority.Low, this, signalShortName, oldEcuFrameShortName);
      // Maps a port id to the first communication task of that port, captured before the signal is
      // removed.
      var clearedTasks = new Dictionary<string, string>();
      foreach (var abstractPortToClean in obsoleteBusCfgSigInstances[busCfgSignalInstanceIdToDelete])
      {
        var targetRelationAccessor = busCfgAbstractPortIfc.Relations.IsParentOfKMatrixAbstractPort;
        var abstractPortId = idAccBusCfg.GetValue(abstractPortToClean);
        if (busCfgAbstractPortIfc.Relations.IsChildOfBusCfgCommunicationTask.Children(abstractPortToClean).Any())
        {
          if (!clearedTasks.ContainsKey(abstractPortId))
          {
            clearedTasks.Add(abstractPortId,
                             idAccBusCfg.GetValue(
                               busCfgAbstractPortIfc.Relations.IsChildOfBusCfgCommunicationTask.Children(
                                 abstractPortToClean).First()));
          }
        }
        // The port's K-matrix counterpart comes from IsParentOfKMatrixAbstractPort, and its id is
        // read with the old K-matrix accessor.
        var refKmatrixAbstractPort = targetRelationAccessor.Children(abstractPortToClean).First();
        var refOldEcuPortId = idAccKMatrixOld.GetValue(refKmatrixAbstractPort);
        // .Value requires IsSimulated to be set; simulated ports go through
        // RemoveSignalFromSimulation and all others through RemoveSignalFromMonitoring.
        if (busCfgAbstractPortIfc.Data.IsSimulated.GetValue(abstractPortToClean).Value)
        {
          configurationSupporterExtended.RemoveSignalFromSimulation(dSPACEECUNodeId, busCfgSignalInstanceIdToDelete,
                                                                    refOldEcuPortId, false, true);
        }
        else
        {
          configurationSupporterExtended.RemoveSignalFromMonitoring(dSPACEECUNodeId, busCfgSignalInstanceIdToDelete,
                                                                    refOldEcuPortId, false, true);
        }
      }

      // If the frame now has no signal instances, each of its ports with a captured task gets the
      // frame assigned to that task again.
      if (!busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(busCfgFrame).Any())
      {
        var busCfgFrameId = idAccBusCfg.GetValue(busCfgFrame);
        foreach (var abstractPortOfBusCfgFrame in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame))
        {
          var busCfgPortId = idAccBusCfg.GetValue(abstractPortOfBusCfgFrame);
          if (clearedTasks.ContainsKey(busCfgPortId))
          {
            configurationSupporterExtended.AssignFrameToTask(clearedTasks[busCfgPortId], busCfgFrameId, busCfgPortId);
          }
        }
      }
    }

    /// <summary>
    /// Adds frame to the set under fibexId, creating the set on first use; the set ignores the same
    /// frame added twice. A null fibexId makes Dictionary throw ArgumentNullException.
    /// </summary>
    private static void FillDictionary(IObjectBase frame, string fibexId,
                                       Dictionary<string, HashSet<IObjectBase>> configurationFrames)
    {
      if (!configurationFrames.ContainsKey(fibexId))
        configurationFrames.Add(fibexId, new HashSet<IObjectBase>(new[] { frame }));
      else
        configurationFrames[fibexId].Add(frame);
    }

    /// <summary>
    /// For every signal instance of the frame whose old and new K-matrix instances both exist: if
    /// the parent signal changed, the instance is moved to the matching bus-configuration signal,
    /// which is created if needed. Then each port of the instance must contain the new instance in
    /// the new K-matrix, or it is marked invalid. Ports are removed at the end.
    /// </summary>
    private void UpdateSignalInstanceReferences(bool isDualChannel, IObjectBase kmatrixFrame,
                                                IObjectBase busCfgFrame,
                                                HashSet<IObjectBase> invalidHilPorts,
                                                HashSet<string> reportedSignalInstances)
    {
      var busCfgSignal = busCfgEntities.Signal;
      var busCfgSignalInstanceIfc = busCfgEntities.SignalInstance;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var busCfgAbstractPortIfc = busCfgEntities.AbstractPort;
      var busCfgOutPortIfc = busCfgEntities.OutPort;
      var kMatrixSignalInstanceIfcOld = kMatrixEntitiesOld.SignalInstance;
      var kMatrixSignalInstanceIfcNew = kMatrixEntitiesNew.SignalInstance;
      var kMatrixAbstractPortIfcNew = kMatrixEntitiesNew.AbstractPort;
      foreach (var signalInstance in busCfgFrameIfc.Relations.IsParentOfBusCfgSignalInstance.Children(busCfgFrame))
      {
        // The new id comes from the stored ECUSignalInstanceId, which earlier steps may already
        // have updated; the old id comes from the reference into the old K-matrix.
        var kMatrixSigInstanceIdNew = busCfgSignalInstanceIfc.Data.ECUSignalInstanceId.GetValue(signalInstance);
        var kMatrixSigInstanceIdOld =
          idAccKMatrixOld.GetValue(busCfgSignalInstanceIfc.Relations.ECUSignalInstanceRef.Children(signalInstance).
                                     First());
        // Instances missing from either K-matrix are skipped entirely, including the port check.
        if (kMatrixSignalInstanceIfcOld.ContainsEntity(kMatrixSigInstanceIdOld) &&
            kMatrixSignalInstanceIfcNew.ContainsEntity(kMatrixSigInstanceIdNew))
        {
          var kMatrixSigInstanceOld = kMatrixSignalInstanceIfcOld.GetEntity(kMatrixSigInstanceIdOld);
          var kMatrixSigInstanceNew = kMatrixSignalInstanceIfcNew.GetEntity(kMatrixSigInstanceIdNew);
          // Only a change of parent signal id triggers moving the instance to another signal.
          if (
            !idAccKMatrixOld.GetValue(
              kMatrixSignalInstanceIfcOld.Relations.IsChildOfKMatrixSignal.Children(kMatrixSigInstanceOld).First())
               .Equals(
                 idAccKMatrixNew.GetValue(
                   kMatrixSignalInstanceIfcNew.Relations.IsChildOfKMatrixSignal.Children(kMatrixSigInstanceNew).First())))
          {
            // The instance is detached from its old signal here and attached to the wanted signal
            // at the end of this branch.
            var oldBusCfgSignal = busCfgSignalInstanceIfc.Relations.IsChildOfBusCfgSignal.Children(signalInstance).First();
            busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Remove(signalInstance, oldBusCfgSignal);
            var id = idAccKMatrixNew.GetValue(
              kMatrixSignalInstanceIfcNew.Relations.IsChildOfKMatrixSignal.Children(kMatrixSigInstanceNew).First());
            // In dual-channel clusters the signal id takes the last character of the instance's
            // bus-configuration id. Example: new signal "S5" with an instance id ending in 'A'
            // gives "S5A". LastOrDefault on an empty id yields '\0'.
            if (isDualChannel)
            {
              var lastChar = idAccBusCfg.GetValue(signalInstance).LastOrDefault();
              id = id.Insert(id.Length, lastChar.ToString());
            }

            IObjectBase wantedSignal;
            // A missing signal is generated with the new K-matrix signal's short name and ECU id.
            if (!busCfgSignal.ContainsEntity(id))
            {
              wantedSignal = busCfgSignal.Generate(id);
              shortNameAccBusCfg.SetValue(wantedSignal,
                                          shortNameAccKMatrixNew.GetValue(
                                            kMatrixSignalInstanceIfcNew.Relations.IsChildOfKMatrixSignal.
                                                                        Children(kMatrixSigInstanceNew).
                                                                        First()));
              busCfgSignal.Data.ECUSignalId.SetValue(wantedSignal,
                                                     idAccKMatrixNew.GetValue(
                                                       kMatrixSignalInstanceIfcNew.Relations.IsChildOfKMatrixSignal.
                                                                                   Children(kMatrixSigInstanceNew).
                                                                                   First()));
              // ECUSignalRef is linked to the signal of the old K-matrix instance.
              busCfgSignal.Relations.ECUSignalRef.Add(
                kMatrixSignalInstanceIfcOld.Relations.IsChildOfKMatrixSignal.Children(kMatrixSigInstanceOld).First(),
                wantedSignal);
              // The signal is linked both ways to its twin on the other channel, if the twin
              // already exists. If the twin is generated later by this method, that later call
              // creates the links.
              if (isDualChannel)
              {
                var secondChannelSignalId =
                  idAccKMatrixNew.GetValue(kMatrixSignalInstanceIfcNew.Relations.IsChildOfKMatrixSignal.Children(
                    kMatrixSigInstanceNew).First());
                var lastChar = idAccBusCfg.GetValue(signalInstance).LastOrDefault();
                // A 'B' suffix looks for an 'A' twin; any other last character looks for 'B'.
                // Example: "S5B" looks up "S5A".
                var secondChannelSuffix = lastChar == 'B' ? "A" : "B";
                secondChannelSignalId = secondChannelSignalId.Insert(secondChannelSignalId.Length, secondChannelSuffix);
                if (busCfgSignal.ContainsEntity(secondChannelSignalId))
                {
                  var secondChannelSignal = busCfgSignal.GetEntity(secondChannelSignalId);
                  busCfgSignal.Relations.RelatedHILSignalOnTheSecondChannel.Add(secondChannelSignal, wantedSignal);
                  busCfgSignal.Relations.RelatedHILSignalOnTheSecondChannel.Add(wantedSignal, secondChannelSignal);
                }
              }
            }
            else
            {
              wantedSignal = busCfgSignal.GetEntity(id);
            }

            // Initial signal parameters are set from the new K-matrix signal, both for a new
            // signal and for an existing one.
            configurationSupporterExtended.SetInitialSignalParameters(kmatrixFrame, wantedSignal,
                                                                      kMatrixSignalInstanceIfcNew.Relations.IsChildOfKMatrixSignal.
                                                                                                  Children(kMatrixSigInstanceNew).
                                                                                                  First(),
                                                                      kMatrixEntitiesNew);
            busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Add(signalInstance, wantedSignal);
          }

          // Each port of the instance is checked against the new K-matrix port with the same ECU
          // port id; GetEntity requires both ids to exist there.
          foreach (var port in busCfgSignalInstanceIfc.Relations.IsChildOfBusCfgAbstractPort.Children(signalInstance))
          {
            var signalInstanceNew =
              kMatrixSignalInstanceIfcNew.GetEntity(
                busCfgSignalInstanceIfc.Data.ECUSignalInstanceId.GetValue(signalInstance));
            var abstractPortNew = kMatrixAbstractPortIfcNew.GetEntity(busCfgAbstractPortIfc.Data.ECUPortId.GetValue(port));
            if (!kMatrixAbstractPortIfcNew.Relations.IsParentOfKMatrixSignalInstance.Children(abstractPortNew)
                                       .Contains(signalInstanceNew))
            {
              // One message per signal and ECU name pair; the message id depends on whether the
              // port is an out-port.
              if (invalidHilPorts.Add(port))
              {
                var ecuShortName = shortNameAccKMatrixNew.GetValue(
                  kMatrixAbstractPortIfcNew.Relations.IsChildOfKMatrixECU.Children(abstractPortNew).First());
                var refKMatrixSignalInstance =
                  busCfgSignalInstanceIfc.Relations.ECUSignalInstanceRef.Children(signalInstance).First();
                var refKMatrixSignal =
                  kMatrixSignalInstanceIfcOld.Relations.IsChildOfKMatrixSignal.Children(refKMatrixSignalInstance).First();
                var refKMatrixSignalName = shortNameAccKMatrixOld.GetValue(refKMatrixSignal);
                if (reportedSignalInstances.Add(refKMatrixSignalName + ecuShortName))
                {
                  var messageId =
                    busCfgOutPortIfc.CanHandleEntity(port)
                      ? MessageIDList.MsgU1626
                      : MessageIDList.MsgU1627;
                  sendMessageDelegate(messageId, MessagePriority.Low,
                                      this, refKMatrixSignalName, ecuShortName);
                }
              }
            }
          }
        }
      }

      // Removes the ports marked invalid here, together with any still pending.
      UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidHilPorts);
    }

    /// <summary>
    /// Returns true when the frame should get no LPDU or payload work. Unchanged content type gives
    /// false. Without an XCP master, a change to PureNM reports the frame, marks all its ports
    /// invalid and returns true. With an XCP master, PureNM or PureData locks SLBlockGeneration off
    /// and invalidates ports of other ECUs; any other new type makes it settable again.
    /// </summary>
    private bool UpdateFrameContentType(HashSet<string> reportedDeletedFrames, string busCfgFrameShortName,
                                        HashSet<IObjectBase> invalidHilPorts, IObjectBase busCfgFrame,
                                        IObjectBase busCfgCluster,
                                        IObjectBase kmatrixFrame)
    {
      var busCfgClusterIfc = busCfgEntities.Cluster;
      var busCfgAbstractPortIfc = busCfgEntities.AbstractPort;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var kMatrixFrameIfcOld = kMatrixEntitiesOld.Frame;
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      var ecuFrame = busCfgFrameIfc.Relations.ECUFrameRef.Children(busCfgFrame).First();
      // .Value requires the content type to be set on both the old and the new frame.
      var frameContentTypeOld = kMatrixFrameIfcOld.Data.FrameContentType.GetValue(ecuFrame).Value;
      var frameContentTypeNew = kMatrixFrameIfcNew.Data.FrameContentType.GetValue(kmatrixFrame).Value;
      var xcpMasterNodeId = busCfgClusterIfc.Data.XCPMasterNodeId.GetValue(busCfgCluster);
      if (!frameContentTypeOld.Equals(frameContentTypeNew))
      {
        // No XCP master: only a change to PureNM drops the frame; other changes fall through to
        // false.
        if (xcpMasterNodeId == null)
        {
          if (frameContentTypeNew.Equals(EFrameContentType.PureNM))
          {
            if (reportedDeletedFrames.Add(busCfgFrameShortName))
              sendMessageDelegate(MessageIDList.MsgU1621, MessagePriority.Low, this, busCfgFrameShortName);
            foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame))
            {
              invalidHilPorts.Add(port);
            }

            return true;
          }
        }
        else
        {
          // SLBlockGeneration is switched off and locked on every port before deciding which ports
          // to keep.
          if (frameContentTypeNew.Equals(EFrameContentType.PureNM) ||
              frameContentTypeNew.Equals(EFrameContentType.PureData))
          {
            foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame))
            {
              busCfgAbstractPortIfc.Data.SLBlockGeneration.SetValue(port, false);
              busCfgAbstractPortIfc.Data.SLBlockGeneration.SetSettable(port, false);
            }

            // If any port belongs to an ECU other than the XCP master, the frame is reported; if
            // every port belongs to the XCP master, true is returned with no message and no port
            // invalidated.
            if (busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame).Any(
              el => !busCfgAbstractPortIfc.Data.ECUId.GetValue(el).Equals(xcpMasterNodeId)))
            {
              if (reportedDeletedFrames.Add(busCfgFrameShortName))
                sendMessageDelegate(MessageIDList.MsgU1621, MessagePriority.Low, this, busCfgFrameShortName);
            }
            else
            { 
              return true;
            }

            // Only the ports of ECUs other than the XCP master are marked invalid; XCP master
            // ports stay.
            foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame))
            {
              if (!busCfgAbstractPortIfc.Data.ECUId.GetValue(port).Equals(xcpMasterNodeId))
              {
                invalidHilPorts.Add(port);
              }
            }

            return true;
          }

          // Other content-type changes with an XCP master make SLBlockGeneration settable again
          // and still return false.
          foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(busCfgFrame))
          {
            busCfgAbstractPortIfc.Data.SLBlockGeneration.SetSettable(port, true);
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Returns the FlexRay channel name of the frame's first out-port, or of its first in-port when
    /// it has no out-port. 'Q' is returned for single-channel clusters or frames without ports.
    /// </summary>
    private char GetChannelNameOfConnectedChannel(bool isDualChannel, IObjectBase hilFrame)
    {
      var busCfgChannelIfc = busCfgEntities.Channel;
      var busCfgInPortIfc = busCfgEntities.InPort;
      var busCfgOutPortIfc = busCfgEntities.OutPort;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var channelName = 'Q';
      if (isDualChannel)
      {
        var firstOutport = busCfgFrameIfc.Relations.IsChildOfBusCfgOutPort.Children(hilFrame).FirstOrDefault();
        if (firstOutport != null)
        {
          var wantedChannel =
  busCfgOutPortIfc.Relations.IsChildOfBusCfgChannel.Children(firstOutport).First();
          // First() and .Value require the port to have a channel with a channel name set.
          channelName = busCfgChannelIfc.Data.FlexRayChannelName.GetValue(wantedChannel).Value;
        }
        else
        {
          var firstInport = busCfgFrameIfc.Relations.IsChildOfBusCfgInPort.Children(hilFrame).FirstOrDefault();
          if (firstInport != null)
          {
            var wantedChannel =
              busCfgInPortIfc.Relations.IsChildOfBusCfgChannel.Children(firstInport).First();
            channelName = busCfgChannelIfc.Data.FlexRayChannelName.GetValue(wantedChannel).Value;
          }
        }
      }

      return channelName;
    }

    /// <summary>
    /// Returns false and marks all ports of the frame invalid when the new K-matrix has no frame
    /// with this FIBEX id, reporting the frame once by short name. Removal through
    /// PortUpdateSupporter runs on both outcomes, so ports pending from earlier frames are removed
    /// here too.
    /// </summary>
    private bool ReferencedKMatrixFrameStillExists(HashSet<IObjectBase> invalidHilPorts, IObjectBase hilFrame,
                                                   string oldKmatrixFrameId,
                                                   Dictionary<string, HashSet<IObjectBase>> newKMatrixFrames,
                                                   string busCfgFrameShortName, HashSet<string> reportedDeletedFrames)
    {
      var busCfgFrameIfc = busCfgEntities.Frame;
      if (!newKMatrixFrames.ContainsKey(oldKmatrixFrameId))
      {
        if (reportedDeletedFrames.Add(busCfgFrameShortName))
          sendMessageDelegate(MessageIDList.MsgU1612, MessagePriority.Low, this, busCfgFrameShortName);
        foreach (var port in busCfgFrameIfc.Relations.IsChildOfBusCfgAbstractPort.Children(hilFrame))
        {
          invalidHilPorts.Add(port);
        }

        UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidHilPorts);
        return false;
      }

      UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidHilPorts);
      return true;
    }
    
    /// <summary>
    /// Splits the bus-configuration frame's LPDUs by whether their ECULPDUId matches an LPDU of the
    /// new K-matrix frame. Unmatched ones are disconnected and deleted once no frame uses them; new
    /// K-matrix LPDUs without a match get new bus-configuration LPDUs. Example: stored L1 and L2
    /// against new L2 and L3 disconnects L1 and creates one for L3.
    /// </summary>
    private void AssurePDU2LPDUConsistency(IObjectBase ecuFrame, IObjectBase hilFrame, bool isDualChannel)
    {
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      var busCfgFrameIfc = busCfgEntities.Frame;
      var busCfgLpduIfc = busCfgEntities.LPDU;
      var existingLpdusInTargetHilFrame = busCfgFrameIfc.Relations.IsChildOfBusCfgLPDU.Children(hilFrame).ToList();
      var ecuLpdus = kMatrixFrameIfcNew.Relations.IsChildOfKMatrixLPDU.Children(ecuFrame).ToList();
      var idsOfConnectedEcuLpdus = ecuLpdus.Select(ecuLPDU => idAccKMatrixNew.GetValue(ecuLPDU)).ToList();
      // LPDUs whose stored ECULPDUId is not among the new frame's LPDU ids; the list is
      // materialised at once.
      var hilLpdusWithUnknownState = existingLpdusInTargetHilFrame.Except(
        existingLpdusInTargetHilFrame.Where(el => idsOfConnectedEcuLpdus.Contains(busCfgLpduIfc.Data.ECULPDUId.GetValue(el)))).ToList();
      // Deferred query: the matched LPDUs, evaluated only when ecuLpdusToAdd is enumerated.
      var hilLpdusWithOkState = existingLpdusInTargetHilFrame.Except(hilLpdusWithUnknownState);
      // Also deferred; it is evaluated by the ToList in the adding loop, after the unmatched LPDUs
      // have been handled.
      var ecuLpdusToAdd = ecuLpdus.Where(el => !hilLpdusWithOkState.Select(el2 => busCfgLpduIfc.Data.ECULPDUId.GetValue(el2)).Contains(idAccKMatrixNew.GetValue(el)));
      var lpduIfcRelationAccessor = busCfgFrameIfc.Relations.IsChildOfBusCfgLPDU;
      foreach (var lpduOfBusCfgFrameWithUnknownState in hilLpdusWithUnknownState.ToList())
      {
        // The true flag is used when disconnecting an LPDU and false when connecting a newly
        // created one.
        commonUpdateSupporter.UpdatePDUtoLPDUConnections(hilFrame, lpduOfBusCfgFrameWithUnknownState, true, lpduIfcRelationAccessor);
        // An LPDU still connected to another frame is kept; it is deleted only when it has no
        // frame left.
        if (!busCfgLpduIfc.Relations.IsParentOfBusCfgFrame.Children(lpduOfBusCfgFrameWithUnknownState).Any())
        {
          busCfgLpduIfc.Delete(lpduOfBusCfgFrameWithUnknownState);
        }
      }

      foreach (var ecuLpduToAdd in ecuLpdusToAdd.ToList())
      {
        var newBusCfgHilLpdu = UpdateSupporterParameterObject.CommonUpdateSupporter.CreateNewHilLPDU(ecuFrame, ecuLpduToAdd, hilFrame, isDualChannel);
        commonUpdateSupporter.UpdatePDUtoLPDUConnections(hilFrame, newBusCfgHilLpdu, false, lpduIfcRelationAccessor);
      }

      // Runs last, so the shared frame and LPDU properties are synced over the final set of LPDUs.
      commonUpdateSupporter.SynchronizeCommonPropertiesBetweenFrameAndLpdus(hilFrame, busCfgFrameIfc, busCfgLpduIfc);
    }

    /// <summary>
    /// Removes the first element whose id, read with the new K-matrix accessor, equals id. No match
    /// leaves the collection unchanged. The same accessor is used for old K-matrix, new K-matrix
    /// and bus-configuration lists.
    /// </summary>
    private void RemoveElementWithId(ICollection<IObjectBase> elementCollection, string id)
    {
      var elementToRemove = elementCollection
        .FirstOrDefault(element => idAccKMatrixNew.GetValue(element).Equals(id));
      if (elementToRemove != null)
        elementCollection.Remove(elementToRemove);
    }

    /// <summary>
    /// Returns the first element whose id, read with the new K-matrix accessor, equals id, or null
    /// if there is none.
    /// </summary>
    private IObjectBase GetElementWithId(IEnumerable<IObjectBase> elementCollection, string id)
    {
      return elementCollection.FirstOrDefault(element => idAccKMatrixNew.GetValue(element).Equals(id));
    }

    /// <summary>
    /// Finds the signal instance of the new frame with the same FIBEX id as the old instance.
    /// Returns null for a null instance, a null FIBEX id or no match.
    /// </summary>
    private IObjectBase TryToGetNewKMatrixSignalInstance(IObjectBase oldKMatrixSignalInstance,
                                                         IObjectBase newKMatrixFrame)
    {
      var kMatrixFrameIfcNew = kMatrixEntitiesNew.Frame;
      IObjectBase resultingSignalInstance = null;
      if (oldKMatrixSignalInstance == null)
        return null;
      var fibexIdOldSigInstance = fibexIdAccKMatrixOld.GetValue(oldKMatrixSignalInstance);
      if (fibexIdOldSigInstance == null)
        return null;
      foreach (var newKMatrixSignalInstance in kMatrixFrameIfcNew.Relations.IsParentOfKMatrixSignalInstance.Children(newKMatrixFrame))
      {
        if (fibexIdOldSigInstance.Equals(fibexIdAccKMatrixNew.GetValue(newKMatrixSignalInstance)))
        {
          resultingSignalInstance = newKMatrixSignalInstance;
          break;
        }
      }

      return resultingSignalInstance;
    }
  }
}
