/*
 * Checks and rebuilds the links between hil bus configuration entities and their ECU counterparts
 * in busCfgEntities and kMatrixEntitiesNew. CorrectECUElementReference decides whether a hil frame
 * or LPDU still matches an ECU element, comparing FlexRay channel names when dual-channel.
 * CreateNewHilLPDU finds or creates a hil LPDU keyed after an ECU LPDU, and
 * UpdatePDUtoLPDUConnections adds or removes the frame, LPDU and PDU relations through one shared
 * helper. SynchronizeCommonPropertiesBetweenFrameAndLpdus copies the frame's flags and key slot
 * type onto each of its LPDUs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter
{
    internal class CommonUpdateSupporter : AbstractUpdateSupporter
    {
        public CommonUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject)
            : base(updateSupporterParameterObject)
        {
        }

        /// <summary>
        /// Returns false if the ECU id is not in the element set, true for any existing id when not
        /// dual-channel, and otherwise true only if the ECU element has a port on the hil element's
        /// channel or the hil element has no port at all.
        /// </summary>
        internal bool CorrectECUElementReference(IObjectBase hilElement, string ecuElementId, bool isDualChannel)
        {
            IBusCfgLPDU       hilLpdu            = busCfgEntities.LPDU;
            IBusCfgFrame      hilFrame           = busCfgEntities.Frame;
            IBusCfgAbstractPort   hilAbstractPort    = busCfgEntities.AbstractPort;
            IBusCfgChannelData    hilChannelInfo     = busCfgEntities.Channel.Data;
            IKMatrixLPDU      ecuLpdu            = kMatrixEntitiesNew.LPDU;
            IKMatrixFrame     ecuFrame           = kMatrixEntitiesNew.Frame;
            IKMatrixAbstractPort  ecuAbstractPort    = kMatrixEntitiesNew.AbstractPort;
            IKMatrixChannelData   ecuChannelInfo     = kMatrixEntitiesNew.Channel.Data;

            // Only hil frames and LPDUs are accepted; any other type throws, with its type name
            // added to the message.
            if (!hilFrame.CanHandleEntity(hilElement) && !hilLpdu.CanHandleEntity(hilElement))
            {
                throw new ArgumentException(
                    "Wrong element type!" + busCfgEntities.Element.Data.EntityTypeName.GetValue(hilElement));
            }

            if (!kMatrixEntitiesNew.Element.ContainsEntity(ecuElementId))
            {
                return false;
            }

            if (!isDualChannel)
            {
                return true;
            }

            // The ECU element must also be a frame or LPDU, since its port relations are picked by
            // that type below.
            var ecuElement = kMatrixEntitiesNew.Element.GetEntity(ecuElementId);
            if (!ecuLpdu.CanHandleEntity(ecuElement) && !ecuFrame.CanHandleEntity(ecuElement))
            {
                throw new ArgumentException(
                    "Wrong element type!" + kMatrixEntitiesNew.Element.Data.EntityTypeName.GetValue(ecuElement));
            }

            // 'Q' marks that no channel has been found yet; it stays 'Q' if the hil element has no
            // ports.
            var hilChannel       = 'Q';
            var outPortsRelation = hilFrame.CanHandleEntity(hilElement)
                                             ? hilFrame.Relations.IsChildOfBusCfgOutPort
                                             : hilLpdu.Relations.IsChildOfBusCfgOutPort;
            var inPortsRelation  = hilFrame.CanHandleEntity(hilElement)
                                             ? hilFrame.Relations.IsChildOfBusCfgInPort
                                             : hilLpdu.Relations.IsChildOfBusCfgInPort;

            // Only the first out port counts, and each port must have a channel, because First
            // throws on an empty sequence.
            var outPort = outPortsRelation.Children(hilElement).FirstOrDefault();
            if (outPort != null)
            {
                IObjectBase channel = hilAbstractPort.Relations.IsChildOfBusCfgChannel.Children(outPort).First();

                hilChannel = (char)hilChannelInfo.FlexRayChannelName.GetValue(channel);
            }

            var inPort = inPortsRelation.Children(hilElement).FirstOrDefault();
            // The in port is used only when no out port gave a channel, so an out port's channel
            // wins if both exist.
            if (hilChannel.Equals('Q') && inPort != null)
            {
                IObjectBase channel = hilAbstractPort.Relations.IsChildOfBusCfgChannel.Children(inPort).First();

                hilChannel = (char)hilChannelInfo.FlexRayChannelName.GetValue(channel);
            }

            // A hil element without ports has no channel to compare, so any existing ECU element
            // is accepted.
            if (hilChannel.Equals('Q'))
            {
                return true;
            }

            // check the channels
            var channelMatch = false;

            var ecuOutPortsRelation = ecuFrame.CanHandleEntity(ecuElement)
                                             ? ecuFrame.Relations.IsChildOfKMatrixOutPort
                                             : ecuLpdu.Relations.IsChildOfKMatrixOutPort;
            var ecuInPortsRelation  = ecuFrame.CanHandleEntity(ecuElement)
                                             ? ecuFrame.Relations.IsChildOfKMatrixInPort
                                             : ecuLpdu.Relations.IsChildOfKMatrixInPort;

            // Example: hil channel 'B', ECU out port on 'A' and in port on 'B'; the out port loop
            // finds nothing and the in port loop sets the match.
            foreach (var ecuOutPort in ecuOutPortsRelation.Children(ecuElement))
            {
                IObjectBase channel = ecuAbstractPort.Relations.IsChildOfKMatrixChannel.Children(ecuOutPort).First();
                var ecuChannel = (char)ecuChannelInfo.FlexRayChannelName.GetValue(channel);
                if (hilChannel.Equals(ecuChannel))
                {
                    channelMatch = true;
                    break;
                }
            }

            if (!channelMatch)
            {
                foreach (var ecuInPort in ecuInPortsRelation.Children(ecuElement))
                {
                    IObjectBase channel = ecuAbstractPort.Relations.IsChildOfKMatrixChannel.Children(ecuInPort).First();
                    var ecuChannel = (char)ecuChannelInfo.FlexRayChannelName.GetValue(channel);
                    if (hilChannel.Equals(ecuChannel))
                    {
                        channelMatch = true;
                        break;
                    }
                }
            }

            return channelMatch;
        }

        /// <summary>
        /// Reuses the hil LPDU that already has the derived key and only fills properties on an
        /// entity it has just generated.
        /// </summary>
        internal IObjectBase CreateNewHilLPDU(
            IObjectBase newECUFrame, IObjectBase newECULPDU, IObjectBase hilFrame, bool isDualChannel)
        {
            IBusCfgLPDU   hilLpdu = busCfgEntities.LPDU;
            IKMatrixLPDU  ecuLpdu = kMatrixEntitiesNew.LPDU;

            IObjectBase hilLPDU;
            var         ecuLPDUKey = idAccKMatrixNew.GetValue(newECULPDU);

            // In dual-channel mode the hil frame key's last character, if 'A' or 'B', is appended,
            // so one ECU LPDU yields one hil LPDU per channel; e.g. ECU key "L1" with frame key
            // "F7B" gives "L1B".
            if (isDualChannel)
            {
                var hilFrameKey = idAccBusCfg.GetValue(hilFrame);
                var hilChannel  = hilFrameKey[hilFrameKey.Length - 1];
                if (hilChannel == 'A' || hilChannel == 'B')
                {
                    ecuLPDUKey = ecuLPDUKey.Insert(
                        ecuLPDUKey.Length, hilChannel.ToString(CultureInfo.InvariantCulture));
                }
            }

            // A new LPDU gets the ECU LPDU's short name, its ECU id and buffer mode, and a PDU
            // type derived from the ECU frame.
            if (!busCfgEntities.LPDU.ContainsEntity(ecuLPDUKey))
            {
                hilLPDU = hilLpdu.Generate(ecuLPDUKey);
                hilLpdu.Data.ShortName.SetValue(hilLPDU, ecuLpdu.Data.ShortName.GetValue(newECULPDU));
                hilLpdu.Data.ECULPDUId.SetValue(hilLPDU, ecuLpdu.Data.Id.GetValue(newECULPDU));
                configurationSupporterExtended.ConfigureLPDUCommonBufferMode(newECULPDU, hilLPDU, kMatrixEntitiesNew);
                configurationSupporterExtended.ConfigureFlexRayPDUType(newECUFrame, hilLPDU, kMatrixEntitiesNew);
            } else
            {
                // An existing LPDU is returned unchanged, without copying the ECU values again.
                hilLPDU = hilLpdu.GetEntity(ecuLPDUKey);
            }

            return hilLPDU;
        }

        /// <summary>
        /// Applies the same add or remove to two levels: the LPDU against the frame through the
        /// given relation, then each element below the frame against the LPDU.
        /// </summary>
        internal void UpdatePDUtoLPDUConnections(
            IObjectBase hilFrame, IObjectBase hilLPDU, bool disconnect, IRelationAccessor childToParentRelation)
        {
            IBusCfgLPDURelations hilLpduRelations = busCfgEntities.LPDU.Relations;

            // Here hilLPDU is passed as parent and hilFrame as child, so the check reads the given
            // relation's children of the frame.
            UpdateElementConnection(hilLPDU, hilFrame, disconnect, childToParentRelation);

            IEnumerable<IObjectBase> hilPduList = busCfgEntities.Frame.Relations.IsChildOfBusCfgAbstractPort.Children(
                hilFrame);

            // Each element the frame relation yields is linked as parent of the LPDU through the
            // LPDU's own abstract port relation.
            foreach (var hilPdu in hilPduList)
            {
                UpdateElementConnection(hilPdu, hilLPDU, disconnect, hilLpduRelations.IsChildOfBusCfgAbstractPort);
            }
        }

        /// <summary>
        /// Four user-settable flags and the key frame type are copied to each LPDU of the frame,
        /// with both value and settable state, so the LPDUs show the frame's settings.
        /// </summary>
        internal void SynchronizeCommonPropertiesBetweenFrameAndLpdus(
            IObjectBase hilFrame, IBusCfgFrame busCfgFrameIfc, IBusCfgLPDU busCfgLpduIfc)
        {
            var settablePropertyPairs = new List<Tuple<IDataAccessor<bool?>, IDataAccessor<bool?>>>
                                            {
                new Tuple<IDataAccessor<bool?>, IDataAccessor<bool?>>(
                    busCfgFrameIfc.Data.IsSWDisableable, busCfgLpduIfc.Data.IsSWDisableable),
                new Tuple<IDataAccessor<bool?>, IDataAccessor<bool?>>(
                    busCfgFrameIfc.Data.IsHWDisableable, busCfgLpduIfc.Data.IsHWDisableable),
                new Tuple<IDataAccessor<bool?>, IDataAccessor<bool?>>(
                    busCfgFrameIfc.Data.IsTXPayloadLengthManipulable,
                    busCfgLpduIfc.Data.IsTXPayloadLengthManipulable),
                new Tuple<IDataAccessor<bool?>, IDataAccessor<bool?>>(
                    busCfgFrameIfc.Data.IsRXPayloadLengthManipulable,
                    busCfgLpduIfc.Data.IsRXPayloadLengthManipulable)
                                            };

            var nonUserSettablePropertyPairs =
                new Tuple<IDataAccessor<EFlexRayKeySlotType?>, IDataAccessor<EFlexRayKeySlotType?>>(
                    busCfgFrameIfc.Data.FlexRayKeyFrameType, busCfgLpduIfc.Data.FlexRayKeyFrameType);

            // A frame without LPDUs leaves nothing changed.
            foreach (var lpdu in busCfgFrameIfc.Relations.IsChildOfBusCfgLPDU.Children(hilFrame))
            {
                foreach (var settablePropertyPair in settablePropertyPairs)
                {
                    settablePropertyPair.Item2.SetValue(lpdu, settablePropertyPair.Item1.GetValue(hilFrame));
                    settablePropertyPair.Item2.SetSettable(lpdu, settablePropertyPair.Item1.IsSettable(hilFrame));
                }

                // The key frame type is kept out of the list only because its accessor type
                // differs from the bool flags; it is copied the same way.
                nonUserSettablePropertyPairs.Item2.SetValue(lpdu, nonUserSettablePropertyPairs.Item1.GetValue(hilFrame));
                nonUserSettablePropertyPairs.Item2.SetSettable(
                    lpdu, nonUserSettablePropertyPairs.Item1.IsSettable(hilFrame));
            }
        }

        /// <summary>
        /// Keeps the relation idempotent: it adds only when the parent is missing and removes only
        /// when present, so a repeated call changes nothing.
        /// </summary>
        private void UpdateElementConnection(
            IObjectBase parentElement, IObjectBase childElement, bool disconnect, IRelationAccessor childToParentRelation)
        {
            IEnumerable<IObjectBase> parents = childToParentRelation.Children(childElement);

            // A failed removal ends the method quietly; the connection then stays as it was.
            if (disconnect)
            {
                if (parents.Contains(parentElement) && !childToParentRelation.Remove(parentElement, childElement).Succeeded)
                {
                    return;
                }
            } else
            {
                if (!parents.Contains(parentElement))
                {
                    childToParentRelation.Add(parentElement, childElement);
                }
            }
        }
    }
}
