/*
 * Brings the bus configuration in line with a new KMatrix, signal by signal, by comparing each bus
 * configuration signal's old KMatrix coding with the coding of the new KMatrix signal it
 * references by ECU signal id. Changes in coded data type, invalid-value correctness and
 * physical-type usability set values, configurability and settability of parameters on the signal
 * and on the output ports of its instances. Some of these changes raise hint messages through the
 * inherited message delegate, at most once per short name. Signals whose id is gone from the new
 * KMatrix are only recorded during the loop. Afterwards, each of their instance ports is removed
 * from simulation or monitoring through the configuration supporter. A private helper decides
 * whether a port's frame is an XCP frame in the new KMatrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter
{
    /// <summary>
    /// Implements update methods for updates triggered by changes to entities of type KMatrixSignal.
    /// </summary>
    internal class SignalUpdateSupporter : AbstractUpdateSupporter
    {
        /// <summary>
        /// Hands the parameter object to the base class, whose members (entity sets, id and
        /// short-name accessors, message delegate) are read throughout this class.
        /// </summary>
        public SignalUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject)
            : base(updateSupporterParameterObject)
        {
        }

        //SWS_IUM/FlexRay/2_0_0_1: a010, a011, a012, b004, b005, b006, b010, b011, b012, b014, b015, b016, d008, d010, d014, d015, d016
        internal void PerformUpdate() //SWS_IUM/FlexRay/2_0_1_1: b005_1
        {
            // Works in two phases: the loop updates signals that still have a KMatrix counterpart
            // and records the ids of the others, whose ports are removed after the loop. No signal
            // is both updated and removed.
            IBusCfgInPort busCfgInPort = this.busCfgEntities.InPort;
            IBusCfgSignal busCfgSignal = this.busCfgEntities.Signal;
            IBusCfgSignalInstance busCfgSignalInstance = this.busCfgEntities.SignalInstance;
            IBusCfgOutPort busCfgOutPort = this.busCfgEntities.OutPort;
            IKMatrixCoding kMatrixCodingNew = this.kMatrixEntitiesNew.Coding;
            IKMatrixCoding kMatrixCodingOld = this.kMatrixEntitiesOld.Coding;
            // Used only in the removal phase after the loop.
            IdSPACENodeConfigurationSupporterExtended configurationSupporter = this.UpdateSupporterParameterObject.ConfigurationSupporterExtended;
            // The ECU name is the id of the first ECU top node, and First() throws
            // InvalidOperationException if there is none. Every removal call below receives this
            // same name.
            string ecuName = this.idAccBusCfg.GetValue(this.busCfgEntities.ECU.TopNodes.First());
            // Holds bus configuration ids rather than short names, because the removal phase looks
            // each signal up again by id.
            List<string> signalsWithoutAssociatedKMSignal = new List<string>(); // SWS_IUM/FlexRay/2_0_0_1: a012
            // These are sets so that each short name yields at most one hint, even when several
            // signals share it. HashSet.Add returns false on a repeat.
            HashSet<string> shortNamesOfSignalsWithPhysicalToNoPhysicalConversion = new HashSet<string>(); // SWS_IUM/FlexRay/2_0_0_1: a010
            HashSet<string> shortNamesOfSignalsWithNoPhysicalToPhysicalConversion = new HashSet<string>(); // SWS_IUM/FlexRay/2_0_0_1: a011
            // Read once for all signals. GetValue returns a nullable, and .Value throws if the
            // flag is unset. When the flag is true, the physical data type handling at the end of
            // the loop is skipped.
            bool deducePhysicalDataTypes = this.busCfgEntities.ProjectSettings.Data.ArePhysicalDataTypesDeduced.GetValue(this.busCfgEntities.ProjectSettings.TopNodes.First()).Value; // SWS_IUM/FlexRay/2_0_0_1: b006
            foreach (IObjectBase signalBC in this.busCfgEntities.Signal.TopNodes) // SWS_IUM/FlexRay/2_0_1_1: b005_1
            {
                string sig_ShortName_BC = this.shortNameAccBusCfg.GetValue(signalBC);
                // A missing entry in the new KMatrix for this id sends the signal to the removal
                // phase.
                string kmSignalID = this.busCfgEntities.Signal.Data.ECUSignalId.GetValue(signalBC);
                if (!this.kMatrixEntitiesNew.Signal.ContainsEntity(kmSignalID))
                {
                    signalsWithoutAssociatedKMSignal.Add(this.idAccBusCfg.GetValue(signalBC));
                    continue;
                }
                IObjectBase logicalLinkBC = this.busCfgEntities.Signal.Relations.ECUSignalRef.Children(signalBC).First();
                IObjectBase signalKMN = this.kMatrixEntitiesNew.Signal.GetEntity(kmSignalID);
                // The old coding is reached through the signal's ECUSignalRef child, and the new
                // coding through the new KMatrix signal. First() throws if either has no coding
                // child.
                IObjectBase codingKMO = this.kMatrixEntitiesOld.Signal.Relations.IsParentOfKMatrixCoding.Children(logicalLinkBC).First(); // SWS_IUM/FlexRay/2_0_0_1: d008
                IObjectBase codingKMN = this.kMatrixEntitiesNew.Signal.Relations.IsParentOfKMatrixCoding.Children(signalKMN).First(); // SWS_IUM/FlexRay/2_0_0_1: d016
                IParameterAccess parameterAccess = this.UpdateSupporterParameterObject.ParameterAccess;
                EDataTypes codedTypeKMO = kMatrixCodingOld.Data.CodedDataType.GetValue(codingKMO).Value; // SWS_IUM/FlexRay/2_0_0_1: d010
                EDataTypes codedTypeKMN = kMatrixCodingNew.Data.CodedDataType.GetValue(codingKMN).Value; // SWS_IUM/FlexRay/2_0_0_1: d016
                // When the coded type changes, both coded values are reset to zero before the
                // output ports are revisited.
                if (codedTypeKMO != codedTypeKMN) // SWS_IUM/FlexRay/2_0_0_1: d002, d014, d015
                {
                    busCfgSignal.Data.CodedInitialValue.SetValue(signalBC, Convert.ToUInt64(0));
                    busCfgSignal.Data.CodedDefaultValue.SetValue(signalBC, Convert.ToUInt64(0));
                    foreach (IObjectBase sigInstBC in busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Children(signalBC))
                    {
                        foreach (IObjectBase outPortBC in busCfgSignalInstance.Relations.IsChildOfBusCfgOutPort.Children(sigInstBC))
                        {
                            // Alive-counter use is allowed only for coded types outside this list:
                            // 64-bit integers, DOUBLE, SINGLE, STRING, CHAR32 and UNDEFINED. For
                            // example, a new type of DOUBLE makes this false.
                            bool shouldIsUsedAsAliveCounterBeConfigurable = codedTypeKMN != EDataTypes.UDATA64 && codedTypeKMN != EDataTypes.SDATA64
                                && codedTypeKMN != EDataTypes.DOUBLE && codedTypeKMN != EDataTypes.SINGLE // SWS_IUM/FlexRay/2_0_0_1: b011
                                && codedTypeKMN != EDataTypes.STRING
                                && codedTypeKMN != EDataTypes.CHAR32 && codedTypeKMN != EDataTypes.UNDEFINED;
                            // If the flag is settable and currently true but the new type
                            // disallows it, the flag is cleared and locked. If the flag is not
                            // settable, it only becomes configurable when the new type allows it.
                            // A settable flag that is still allowed is left unchanged.
                            if (busCfgOutPort.Data.IsUsedAsAliveCounter.IsSettable(outPortBC))
                            {
                                if (busCfgOutPort.Data.IsUsedAsAliveCounter.GetValue(outPortBC).Value && !shouldIsUsedAsAliveCounterBeConfigurable)
                                {
                                    parameterAccess.SetParameter(outPortBC, busCfgOutPort.Data.IsUsedAsAliveCounter, false);
                                    parameterAccess.SetConfigurable(outPortBC, busCfgOutPort.Data.IsUsedAsAliveCounter, false);
                                }
                            }
                            else
                            {
                                if (shouldIsUsedAsAliveCounterBeConfigurable)
                                {
                                    parameterAccess.SetConfigurable(outPortBC, busCfgOutPort.Data.IsUsedAsAliveCounter, true); // SWS_IUM/FlexRay/2_0_0_1: b012
                                }
                            }
                        }
                    }
                }
                // A missing value counts as false, on the old side here and on the new side in the
                // next line.
                bool invalidValueCorrectnessKMO = kMatrixCodingOld.Data.InvalidValueCorrectness.GetValue(codingKMO).HasValue ? kMatrixCodingOld.Data.InvalidValueCorrectness.GetValue(codingKMO).Value : false; // SWS_IUM/FlexRay/2_0_0_1: d010
                bool invalidValueCorrectnessKMN = kMatrixCodingNew.Data.InvalidValueCorrectness.GetValue(codingKMN).HasValue ? kMatrixCodingNew.Data.InvalidValueCorrectness.GetValue(codingKMN).Value : false; // SWS_IUM/FlexRay/2_0_0_1: d014
                // XOR is true only when the flag flipped. Old false with new true takes the
                // enabling branch, and old true with new false takes the disabling branch. Equal
                // values, including null with false, skip both branches.
                if (invalidValueCorrectnessKMO ^ invalidValueCorrectnessKMN) // SWS_IUM/FlexRay/2_0_0_1: a01, a03
                {
                    if (invalidValueCorrectnessKMN)
                    {
                        // Enabling only grants configurability; the current values of the validity
                        // port and the TRC validity variables stay as they were.
                        parameterAccess.SetConfigurable(signalBC, busCfgSignal.Data.ValidityPort, true);
                        foreach (IObjectBase sigInstBC in busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Children(signalBC))
                        {
                            foreach (IObjectBase outPortBC in busCfgSignalInstance.Relations.IsChildOfBusCfgOutPort.Children(sigInstBC))
                            {
                                parameterAccess.SetConfigurable(outPortBC, busCfgOutPort.Data.GenerateTRCSignalValidityVariables, true); // SWS_IUM/FlexRay/2_0_0_1: b010
                            }
                        }
                        if (shortNamesOfSignalsWithNoPhysicalToPhysicalConversion.Add(sig_ShortName_BC))
                        {
                            this.sendMessageDelegate(MessageManager.Interfaces.MessageIDList.MSG_IUM_BC_SIGNAL_A_VALUE_ENABLIN, MessageManager.Interfaces.MessagePriority.Hint, this, sig_ShortName_BC); // SWS_IUM/FlexRay/2_0_0_1: a011
                        }
                    }
                    else
                    {
                        // The value is cleared before configurability is removed, so the parameter
                        // is not left true while locked.
                        parameterAccess.SetParameter(signalBC, busCfgSignal.Data.ValidityPort, false);
                        parameterAccess.SetConfigurable(signalBC, busCfgSignal.Data.ValidityPort, false);
                        foreach (IObjectBase sigInstBC in busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Children(signalBC))
                        {
                            foreach (IObjectBase outPortBC in busCfgSignalInstance.Relations.IsChildOfBusCfgOutPort.Children(sigInstBC))
                            {
                                parameterAccess.SetParameter(outPortBC, busCfgOutPort.Data.GenerateTRCSignalValidityVariables, false);
                                parameterAccess.SetConfigurable(outPortBC, busCfgOutPort.Data.GenerateTRCSignalValidityVariables, false);
                            }
                        }
                        if (shortNamesOfSignalsWithPhysicalToNoPhysicalConversion.Add(sig_ShortName_BC))
                        {
                            this.sendMessageDelegate(MessageManager.Interfaces.MessageIDList.MSG_IUM_BC_SIGNAL_A_VALUE_DISAB, MessageManager.Interfaces.MessagePriority.Hint, this, sig_ShortName_BC); // SWS_IUM/FlexRay/2_0_0_1: a010
                        }
                    }
                }
                // This runs whenever the new coding has correctness, not only on a flip. Only the
                // first output port of each instance is considered, and ports on an XCP frame in
                // the new KMatrix are skipped.
                if (invalidValueCorrectnessKMN)
                {
                    foreach (IObjectBase sigInstBC in busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Children(signalBC))
                    {
                        IObjectBase outPortBC = busCfgSignalInstance.Relations.IsChildOfBusCfgOutPort.Children(sigInstBC).FirstOrDefault();
                        if (outPortBC != null && !IsPortConnectedWithXCPFrame(outPortBC)) // SWS_IUM/FlexRay/2_0_0_1: b014, b016
                        {
                            busCfgOutPort.Data.GenerateTRCSignalValidityVariables.SetSettable(outPortBC, true); // SWS_IUM/FlexRay/2_0_0_1: b015
                        }
                    }
                }
                // A missing value counts as not usable.
                bool isPhysicalDataTypeUsableKMN = kMatrixCodingNew.Data.IsPhysicalDataTypeUsable.GetValue(codingKMN).HasValue ? kMatrixCodingNew.Data.IsPhysicalDataTypeUsable.GetValue(codingKMN).Value : false; // SWS_IUM/FlexRay/2_0_0_1: d016
                // Without a usable physical type and with deduction off, the signal falls back to
                // UDigi and has no physical default or initial value.
                if (!isPhysicalDataTypeUsableKMN && !deducePhysicalDataTypes)
                {
                    busCfgSignal.Data.DefaultSLDataType.SetValue(signalBC, EDataTypeTypes.UDigi);
                    busCfgSignal.Data.PhysicalDefaultValue.SetValue(signalBC, null);
                    busCfgSignal.Data.PhysicalInitialValue.SetValue(signalBC, null);
                }
                // Settability follows the usable flag on every update, so it can become settable
                // again. Values cleared earlier are not restored.
                if (!deducePhysicalDataTypes)
                {
                    busCfgSignal.Data.DefaultSLDataType.SetSettable(signalBC, isPhysicalDataTypeUsableKMN);
                    busCfgSignal.Data.PhysicalDefaultValue.SetSettable(signalBC, isPhysicalDataTypeUsableKMN); // SWS_IUM/FlexRay/2_0_0_1: b004, b005
                    busCfgSignal.Data.PhysicalInitialValue.SetSettable(signalBC, isPhysicalDataTypeUsableKMN);
                }
            }
            // A separate set, so that a deleted signal's short name gets its own message even if
            // it already produced another hint.
            HashSet<string> shortNamesOfDeletedSignals = new HashSet<string>();
            foreach (string signalID in signalsWithoutAssociatedKMSignal) // SWS_IUM/FlexRay/2_0_0_1: a012
            {
                IObjectBase signalBusCfg = this.busCfgEntities.Signal.GetEntity(signalID);
                string shortNameBusCfg = this.shortNameAccBusCfg.GetValue(signalBusCfg);
                if (shortNamesOfDeletedSignals.Add(shortNameBusCfg))
                {
                    this.sendMessageDelegate(MessageManager.Interfaces.MessageIDList.MSG_IUM_BC_SIGNALS_DELETED, MessageManager.Interfaces.MessagePriority.Hint, this, shortNameBusCfg);
                }

                // Three maps keyed by id are filled before any removal: instance to port ids, port
                // to IsSimulated, and port to the id of the linked old KMatrix abstract port.
                // Despite their names, they hold both output and input ports.
                Dictionary<string, ICollection<string>> signalInstanceIDToOutPortIDsPair = new Dictionary<string, ICollection<string>>();
                Dictionary<string, bool> outPortIDToIsSimulatedPair = new Dictionary<string, bool>();
                Dictionary<string, string> outPortIDToKMSignalPortIDPair = new Dictionary<string, string>();
                foreach (IObjectBase sigInstBC in busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Children(signalBusCfg))
                {
                    string sigInstID = this.idAccBusCfg.GetValue(sigInstBC);
                    // Dictionary.Add throws ArgumentException on a repeated key, so an instance or
                    // port reached twice stops the update.
                    signalInstanceIDToOutPortIDsPair.Add(this.idAccBusCfg.GetValue(sigInstBC), new List<string>());
                    foreach (IObjectBase outPortBC in busCfgSignalInstance.Relations.IsChildOfBusCfgOutPort.Children(sigInstBC))
                    {
                        string outPortBCID = this.idAccBusCfg.GetValue(outPortBC);
                        // The port id passed to the removal call is read from the old KMatrix
                        // abstract port with the old KMatrix id accessor.
                        IObjectBase kmAbstractPortKMOld = busCfgOutPort.Relations.IsParentOfKMatrixAbstractPort.Children(outPortBC).First();
                        string signalPortIDChecksum = this.idAccKMatrixOld.GetValue(kmAbstractPortKMOld);
                        signalInstanceIDToOutPortIDsPair[sigInstID].Add(outPortBCID); // SWS_IUM/FlexRay/2_0_0_1: d002_1
                        // IsSimulated.Value throws if the port has no simulation flag.
                        outPortIDToIsSimulatedPair.Add(outPortBCID, busCfgOutPort.Data.IsSimulated.GetValue(outPortBC).Value);
                        outPortIDToKMSignalPortIDPair.Add(outPortBCID, signalPortIDChecksum);
                    }
                    foreach (IObjectBase inPortBC in busCfgSignalInstance.Relations.IsChildOfBusCfgInPort.Children(sigInstBC))
                    {
                        string inPortBCID = this.idAccBusCfg.GetValue(inPortBC);
                        IObjectBase kmAbstractPortKMOld = busCfgInPort.Relations.IsParentOfKMatrixAbstractPort.Children(inPortBC).First();
                        string signalPortIDChecksum = this.idAccKMatrixOld.GetValue(kmAbstractPortKMOld);
                        signalInstanceIDToOutPortIDsPair[sigInstID].Add(inPortBCID); // SWS_IUM/FlexRay/2_0_1_1: d002_1
                        outPortIDToIsSimulatedPair.Add(inPortBCID, busCfgInPort.Data.IsSimulated.GetValue(inPortBC).Value);
                        outPortIDToKMSignalPortIDPair.Add(inPortBCID, signalPortIDChecksum);
                    }
                }
                // Each collected port is removed from simulation if it was simulated and from
                // monitoring otherwise. The call receives the ECU name, the instance id and the
                // old KMatrix port id.
                foreach (string signalInstanceID in signalInstanceIDToOutPortIDsPair.Keys)
                {
                    foreach (string outPortID in signalInstanceIDToOutPortIDsPair[signalInstanceID])
                    {
                        if (outPortIDToIsSimulatedPair[outPortID])
                        {
                            configurationSupporter.RemoveSignalFromSimulation(ecuName, signalInstanceID, outPortIDToKMSignalPortIDPair[outPortID]);
                        }
                        else
                        {
                            configurationSupporter.RemoveSignalFromMonitoring(ecuName, signalInstanceID, outPortIDToKMSignalPortIDPair[outPortID]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if the port's first frame child maps by ECUFrameId to a new KMatrix
        /// frame whose content type is CP_XCP_ONLY or XCP. No frame, or no matching KMatrix frame,
        /// gives false.
        /// </summary>
        private bool IsPortConnectedWithXCPFrame(IObjectBase port)
        {
            IObjectBase frameBC = this.busCfgEntities.AbstractPort.Relations.IsParentOfBusCfgFrame.Children(port).FirstOrDefault();
            if (frameBC == null)
                return false;
            string frameCheckSum = this.busCfgEntities.Frame.Data.ECUFrameId.GetValue(frameBC);
            // ContainsEntity is checked first, so GetEntity is never called with an id unknown to
            // the new KMatrix.
            IObjectBase frameKMFrame = this.kMatrixEntitiesNew.Frame.ContainsEntity(frameCheckSum) ? this.kMatrixEntitiesNew.Frame.GetEntity(frameCheckSum) : null;
            if (frameKMFrame == null)
                return false;
            EFrameContentType? contentType = this.kMatrixEntitiesNew.Frame.Data.FrameContentType.GetValue(frameKMFrame);
            // contentType.Value throws InvalidOperationException if the KMatrix frame has no
            // content type set.
            return new EFrameContentType[] { EFrameContentType.CP_XCP_ONLY, EFrameContentType.XCP }.Contains(contentType.Value);
        }
    }
}
