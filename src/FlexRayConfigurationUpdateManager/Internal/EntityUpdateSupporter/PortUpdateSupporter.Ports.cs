/*
 * Takes invalid ports out of the node's simulation or monitoring, and repoints a port at its
 * counterpart in the new K-Matrix. Each invalid port first has its task references repaired. Its
 * frames that hold no signal instances and all its signal instances are then removed, using the
 * simulation or the monitoring removers as the port's IsSimulated flag picks. The matching method
 * looks among the ECU's ports in the new K-Matrix and changes a port's ECUPortId only when exactly
 * one port matches.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter {
    internal partial class PortUpdateSupporter {
        /// <summary>
        ///     Removes the frames and signal instances of the invalid ports from simulation or monitoring, then clears the collection.
        /// </summary>
        internal void RemoveInvalidPorts(ICollection<IObjectBase> invalidHilPorts)
        {
            var abstractPort = busCfgEntities.AbstractPort;
            var frame = busCfgEntities.Frame;
            // Computed once and shared by every port; First throws when the ECU type has no top
            // node.
            var nodeId = idAccBusCfg.GetValue(busCfgEntities.ECU.TopNodes.First());

            foreach (var invalidHilPort in invalidHilPorts)
            {
                // try to fix task-frame/task-signal references
                FixTaskLPDUReferences(invalidHilPort);

                var ecuPortId = abstractPort.Data.ECUPortId.GetValue(invalidHilPort);
                RemoveHILElementMethod removeFrameMethod;
                RemoveHILElementMethod removeSignalMethod;
                // A simulated port has its elements removed from simulation, any other port from
                // monitoring; each port's elements all use the same pair of removers.
                if (abstractPort.Data.IsSimulated.GetValue(invalidHilPort).Value)
                {
                    removeFrameMethod = configurationSupporterExtended.RemoveFrameFromSimulation;
                    removeSignalMethod = configurationSupporterExtended.RemoveSignalFromSimulation;
                }
                else
                {
                    removeFrameMethod = configurationSupporterExtended.RemoveFrameFromMonitoring;
                    removeSignalMethod = configurationSupporterExtended.RemoveSignalFromMonitoring;
                }

                // remove frames that don't have signal instances
                var affectedFrameIds = abstractPort.Relations.IsParentOfBusCfgFrame.Children(invalidHilPort)
                    .Where(hilFrame => !frame.Relations.IsParentOfBusCfgSignalInstance.Children(hilFrame).Any())
                    .Select(hilFrame => idAccBusCfg.GetValue(hilFrame)).ToList();
                // The ids are collected into lists before the first removal call, so removals
                // cannot disturb the relation being read.
                foreach (var id in affectedFrameIds)
                {
                    removeFrameMethod(nodeId, id, ecuPortId);
                }

                // remove signal instances
                var affectedSignalInstanceIds = abstractPort.Relations.IsParentOfBusCfgSignalInstance.Children(invalidHilPort)
                    .Select(hilSignalInstance => idAccBusCfg.GetValue(hilSignalInstance)).ToList();
                foreach (var id in affectedSignalInstanceIds)
                {
                    removeSignalMethod(nodeId, id, ecuPortId);
                }
            }

            // Empties the caller's collection, so the same ports are not removed a second time.
            invalidHilPorts.Clear();
        }

        /// <summary>
        ///     Points the port at the one port of the ECU in the new K-Matrix that triggers the frame, the LPDU and the signal
        ///     instance on the port's channels.
        /// </summary>
        /// <returns>True, if exactly one such port exists.</returns>
        private bool SetNewECUPortIdIfPossible(IObjectBase hilPort, IObjectBase kMatrixSignalInstance, IObjectBase kMatrixFrame,
                                               IObjectBase kMatrixLpdu, IObjectBase ecu, IEnumerable<string> channels)
        {
            // An OutPort is matched only against OutPorts of the new K-Matrix; any other port only
            // against InPorts.
            IAbstractBusEntity kMatrixPortsOfSameType = busCfgEntities.OutPort.CanHandleEntity(hilPort)
                ? kMatrixEntitiesNew.OutPort
                : kMatrixEntitiesNew.InPort;
            var portRelations = kMatrixEntitiesNew.AbstractPort.Relations;
            var channelName = kMatrixEntitiesNew.Channel.Data.FlexRayChannelName;

            // A port qualifies if at least one of its channels has a FlexRay channel name in the
            // given names, and it holds the frame, the LPDU and, unless that is null, the signal
            // instance.
            var candidatePorts = kMatrixEntitiesNew.ECU.Relations.IsParentOfKMatrixAbstractPort.Children(ecu)
                .Where(port => kMatrixPortsOfSameType.CanHandleEntity(port)
                               && portRelations.IsChildOfKMatrixChannel.Children(port).Any(channel => channels.Contains(channelName.GetValue(channel).ToString()))
                               && portRelations.IsParentOfKMatrixFrame.Children(port).Contains(kMatrixFrame)
                               && portRelations.IsParentOfKMatrixLPDU.Children(port).Contains(kMatrixLpdu)
                               && (kMatrixSignalInstance == null || portRelations.IsParentOfKMatrixSignalInstance.Children(port).Contains(kMatrixSignalInstance)))
                .ToList();

            // No match and several matches are treated alike. For example, two ECU ports that both
            // carry the frame on different listed channels give a count of 2, so this returns
            // false and ECUPortId stays unchanged.
            if (candidatePorts.Count != 1)
            {
                return false;
            }

            // Stores the id the new K-Matrix gives the single matching port.
            busCfgEntities.AbstractPort.Data.ECUPortId.SetValue(hilPort, idAccKMatrixNew.GetValue(candidatePorts[0]));
            return true;
        }
    }
}
