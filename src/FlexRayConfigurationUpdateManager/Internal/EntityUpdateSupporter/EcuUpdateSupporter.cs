/*
 * Checks every bus configuration port against the new K-Matrix and removes the ones that no longer
 * fit, walking out-ports first and then in-ports. A port is invalid when its ECU id is absent from
 * the new K-Matrix, or when the port supporter cannot find a matching ECU port for it. Invalid
 * ports collect in one set that goes to the port supporter for removal after both loops. Warnings
 * are sent at most once per ECU id and kind of fault, naming the ECU by its short name from the
 * old K-Matrix.
 */
using System.Collections.Generic;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter
{
	internal class EcuUpdateSupporter : AbstractUpdateSupporter
	{
        public EcuUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject)
            : base(updateSupporterParameterObject)
        { }

        internal void PerformUpdate()
        {
            var outPort = busCfgEntities.OutPort;
            var inPort = busCfgEntities.InPort;

            var ecuOld = kMatrixEntitiesOld.ECU;

            var ecuNew = kMatrixEntitiesNew.ECU;

            // Collects the ports to remove, and lets the in-port loop skip any node already
            // rejected.
            var invalidBusCfgPorts = new HashSet<IObjectBase>();

            // These three sets stop repeated warnings, so several ports on one ECU yield one
            // message per kind; this one is shared by both loops, so an ECU reported missing for
            // its out-ports is not reported again for its in-ports.
            var noEcuInNewKMatrix = new HashSet<string>();
            var noEcuPortInNewKMatrix = new HashSet<string>();
            var invalidEcuPortInNewKMatrix = new HashSet<string>();

            // loop through all out-port-busCfgPlanes
            foreach (var busCfgPort in outPort.TopNodes)
            {
                if (invalidBusCfgPorts.Contains(busCfgPort))
                    continue;

                var ecuId = outPort.Data.ECUId.GetValue(busCfgPort);

                if (!ecuNew.ContainsEntity(ecuId))
                {
                    invalidBusCfgPorts.Add(busCfgPort);

                    // if the ecu associated with this bus planes is no longer available in the K-Matrix
                    // remove it from the current bus config/bus plane
                    if (ecuId != null && !noEcuInNewKMatrix.Contains(ecuId))
                    {
                        // The ECU is gone from the new K-Matrix, so its short name is read from
                        // the old one.
                        var ecuShortName = shortNameAccKMatrixOld.GetValue(ecuOld.GetEntity(ecuId));
                        sendMessageDelegate(MessageIDList.WrongEcu, MessagePriority.Important, this, ecuShortName);
                        noEcuInNewKMatrix.Add(ecuId);
                    }
                }
                else
                {
                    if (!this.UpdateSupporterParameterObject.PortUpdateSupporter.TryToFindAppropriateEcuPort(busCfgPort))
                    {
                        invalidBusCfgPorts.Add(busCfgPort);

                        // if the ecu port associated with this bus planes is no longer available in the K-Matrix
                        // remove it from the current bus config/bus plane
                        if (!noEcuPortInNewKMatrix.Contains(ecuId) && !noEcuInNewKMatrix.Contains(ecuId))
                        {
                            var ecuShortName = shortNameAccKMatrixOld.GetValue(ecuOld.GetEntity(ecuId));
                            sendMessageDelegate(MessageIDList.WrongEcuPort, MessagePriority.Important, this, ecuShortName);
                            noEcuPortInNewKMatrix.Add(ecuId);
                        }
                    }
                }
            }

            // loop through all in-port-busCfgPlanes
            foreach (var busCfgPort in inPort.TopNodes)
            {
                if (invalidBusCfgPorts.Contains(busCfgPort))
                    continue;

                var ecuId = inPort.Data.ECUId.GetValue(busCfgPort);

                if (!ecuNew.ContainsEntity(ecuId))
                {
                    invalidBusCfgPorts.Add(busCfgPort);

                    if (ecuId != null && !noEcuInNewKMatrix.Contains(ecuId))
                    {
                        var ecuShortName = shortNameAccKMatrixOld.GetValue(ecuOld.GetEntity(ecuId));
                        sendMessageDelegate(MessageIDList.WrongEcu, MessagePriority.Important, this, ecuShortName);
                        noEcuInNewKMatrix.Add(ecuId);
                    }
                }
                else
                {
                    if (!this.UpdateSupporterParameterObject.PortUpdateSupporter.TryToFindAppropriateEcuPort(busCfgPort))
                    {
                        invalidBusCfgPorts.Add(busCfgPort);

                        // if the ecu port associated with this bus planes is no longer available in the K-Matrix
                        // remove it from the current bus config/bus plane
                        if (!invalidEcuPortInNewKMatrix.Contains(ecuId) && !noEcuInNewKMatrix.Contains(ecuId))
                        {
                            var ecuShortName = shortNameAccKMatrixOld.GetValue(ecuOld.GetEntity(ecuId));
                            sendMessageDelegate(MessageIDList.WrongEcuInPort, MessagePriority.Important, this, ecuShortName);
                            invalidEcuPortInNewKMatrix.Add(ecuId);
                        }
                    }
                }
            }
            
            // Removal happens once, after both loops have finished reading TopNodes.
            UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(invalidBusCfgPorts);
        }
    }
}
