/*
 * Decides whether a cluster from a new communication matrix can replace the one the bus
 * configuration was built from, and carries the new values over. IsUpdatePossible compares nine
 * timing parameters of the old and new matrix clusters and sends one message for each difference.
 * A difference in any of eight critical parameters makes it return false, while a GdMacrotick
 * difference alone only produces a verbose message. PerformUpdate does not repeat that check. It
 * copies a fixed list of cluster properties into the bus configuration cluster, then pairs bus
 * configuration channels with new matrix channels by channel name, giving each matched channel the
 * matrix channel's FibexId and Id.
 */
namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter 
{
    using System;
    using System.Linq;
    using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using TorneTec.Hbc.Data;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

    /// <summary>
    /// Updates clusters.
    /// </summary>
    internal class ClusterUpdateSupporter 
        : AbstractUpdateSupporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterUpdateSupporter"/> class.
        /// </summary>
        /// <param name="updateSupporterParameterObject">The update supporter parameter object.</param>
        public ClusterUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject) 
            : base(updateSupporterParameterObject)
        {
        }

        /// <summary>
        /// Determines whether [is update possible] [the specified new cluster].
        /// </summary>
        /// <param name="newCluster">The new cluster.</param>
        /// <param name="oldCluster">The old cluster.</param>
        /// <returns>
        ///     <c>true</c> if [is update possible] [the specified new cluster]; otherwise, <c>false</c>.
        /// </returns>
        internal bool IsUpdatePossible(IObjectBase newCluster, IObjectBase oldCluster)
        {
            // oldCluster is read through the old matrix accessors and newCluster through the new
            // ones, so the arguments must come from those two entity sets.
            if (!ClustersAreCompliant(oldCluster, newCluster))
            {
                // The update-not-possible message and the follow-up message are sent together,
                // after the per-parameter messages from the comparison.
                this.sendMessageDelegate(MessageIDList.ClusterUpdateNotPossible, MessagePriority.Normal, this, null);
                this.sendMessageDelegate(MessageIDList.MsgClusterUpdateImportSolution2AutoFix, MessagePriority.Normal, this, null);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the update.
        /// </summary>
        /// <param name="newCluster">The new cluster.</param>
        /// <param name="busCfgCluster">The bus config cluster.</param>
        internal void PerformUpdate(IObjectBase newCluster, IObjectBase busCfgCluster)
        {
            // Properties are copied first and channels are matched afterward. The channel matching
            // relies only on the channel children of each cluster, not on the copied properties.
            CopyClusterParameters(this.kMatrixEntitiesNew.Cluster, this.busCfgEntities.Cluster, newCluster, busCfgCluster);

            // Writes FibexId through the Element accessor, separately from the cluster accessor
            // used in the copy list.
            this.busCfgEntities.Element.Data.FibexId.SetValue(busCfgCluster, this.kMatrixEntitiesNew.Element.Data.FibexId.GetValue(newCluster));

            // For each bus configuration channel, only the first matrix channel with the same name
            // is used, because of the break. A configuration channel with no name match keeps its
            // FibexId and Id unchanged.
            foreach (var newBusCfgChannel in this.busCfgEntities.Cluster.Relations.IsParentOfBusCfgChannel.Children(busCfgCluster))
            {
                foreach (var newKMatrixChannel in this.kMatrixEntitiesNew.Cluster.Relations.IsParentOfKMatrixChannel.Children(newCluster))
                {
                    char channelNameOfBusCfg = this.busCfgEntities.Channel.Data.FlexRayChannelName.GetValue(newBusCfgChannel).Value;
                    char channelNameOfKMatrix =
                        this.kMatrixEntitiesNew.Channel.Data.FlexRayChannelName.GetValue(newKMatrixChannel).Value;
                    if (channelNameOfBusCfg.Equals(channelNameOfKMatrix))
                    {
                        UpdateFibexIdAndIdOfBusCfgChannel(newBusCfgChannel, newKMatrixChannel);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clusters the is compliant.
        /// </summary>
        /// <param name="oldCluster">The old cluster.</param>
        /// <param name="newCluster">The new cluster.</param>
        /// <returns>
        ///     <c>true</c> if [is compliant] [the specified new cluster]; otherwise, <c>false</c>.
        /// </returns>
        private bool ClustersAreCompliant(IObjectBase oldCluster, IObjectBase newCluster)
        {
            IKMatrixClusterData oldClusterData = this.kMatrixEntitiesOld.Cluster.Data;
            IKMatrixClusterData newClusterData = this.kMatrixEntitiesNew.Cluster.Data;

            bool isCompliant = true;

            // The &= operator on bool does not short-circuit, so every CheckClusterParameter call
            // runs. This means every differing parameter gets its own message even after the first
            // failure. For each parameter, the old accessor supplies both the type argument and
            // the display name.
            isCompliant &= CheckClusterParameter(oldClusterData.Speed, oldClusterData.Speed.GetValue(oldCluster), newClusterData.Speed.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GdCycle, oldClusterData.GdCycle.GetValue(oldCluster), newClusterData.GdCycle.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GdSampleClockPeriod, oldClusterData.GdSampleClockPeriod.GetValue(oldCluster), newClusterData.GdSampleClockPeriod.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GdMinislot, oldClusterData.GdMinislot.GetValue(oldCluster), newClusterData.GdMinislot.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GdStaticSlot, oldClusterData.GdStaticSlot.GetValue(oldCluster), newClusterData.GdStaticSlot.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GNumberOfMinislots, oldClusterData.GNumberOfMinislots.GetValue(oldCluster), newClusterData.GNumberOfMinislots.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GNumberOfStaticSlots, oldClusterData.GNumberOfStaticSlots.GetValue(oldCluster), newClusterData.GNumberOfStaticSlots.GetValue(newCluster), true);
            isCompliant &= CheckClusterParameter(oldClusterData.GPayloadLengthStatic, oldClusterData.GPayloadLengthStatic.GetValue(oldCluster), newClusterData.GPayloadLengthStatic.GetValue(newCluster), true);
            // GdMacrotick is passed as non-critical. A difference here only produces a verbose
            // message and leaves isCompliant unchanged.
            isCompliant &= CheckClusterParameter(oldClusterData.GdMacrotick, oldClusterData.GdMacrotick.GetValue(oldCluster), newClusterData.GdMacrotick.GetValue(newCluster), false);

            return isCompliant;
        }

        /// <summary>
        /// The accessor is used only for its "Name" additional information. Both values arrive as
        /// object and are compared with T's Equals after casting. For example, with a critical
        /// parameter whose old value is 10 and new value is 5, a critical message is sent with the
        /// name, "10" and "5", and the method returns false.
        /// </summary>
        private bool CheckClusterParameter<T>(IDataAccessor<T> dataAccessor, object oldValue, object newValue, bool isCriticalParameter)
        {
            var parameterName = (string)dataAccessor.AdditionalInformation("Name");

            bool isParameterCompliant = ((T)oldValue).Equals((T)newValue);

            if (isParameterCompliant)
            {
                return true;
            }

            // Critical differences are sent at Normal priority and uncritical ones at Verbose.
            // Both messages carry the parameter name and the two values as strings.
            if (isCriticalParameter)
            {
                this.sendMessageDelegate(MessageIDList.ClusterUpdateParameterIncompliantCritical, MessagePriority.Normal, this, new object[] { parameterName, oldValue.ToString(), newValue.ToString() });
            }
            else
            {
                this.sendMessageDelegate(MessageIDList.ClusterUpdateParameterIncompliantUncritical, MessagePriority.Verbose, this, new object[] { parameterName, oldValue.ToString(), newValue.ToString() });
            }

            // A critical difference yields false and blocks the update. An uncritical difference
            // yields true, so it never affects the result.
            return !isCriticalParameter;
        }

        /// <summary>
        /// Each call copies one same-named property from the new matrix cluster to the bus
        /// configuration cluster. A property missing from this list is not carried over, so a newly
        /// added cluster property needs its own line here. The list also includes the parameters
        /// that the compliance check requires to be equal.
        /// </summary>
        private void CopyClusterParameters(IKMatrixCluster kMatrixClusterIfcNew, IBusCfgCluster busCfgClusterIfc, IObjectBase kMatrixCluster, IObjectBase busCfgCluster)
        {
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.BitCountingPolicy, busCfgClusterIfc.Data.BitCountingPolicy);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.DescriptionDe, busCfgClusterIfc.Data.DescriptionDe);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.DescriptionEn, busCfgClusterIfc.Data.DescriptionEn);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.DynamicPartLength, busCfgClusterIfc.Data.DynamicPartLength);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.FibexId, busCfgClusterIfc.Data.FibexId);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GColdStartAttempts, busCfgClusterIfc.Data.GColdStartAttempts);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GListenNoise, busCfgClusterIfc.Data.GListenNoise);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GMacroInitialOffset, busCfgClusterIfc.Data.GMacroInitialOffset);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GMacroPerCycle, busCfgClusterIfc.Data.GMacroPerCycle);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GMaxPayloadLengthDynamic, busCfgClusterIfc.Data.GMaxPayloadLengthDynamic);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GMaxWithoutClockCorrectionFatal, busCfgClusterIfc.Data.GMaxWithoutClockCorrectionFatal);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GMaxWithoutClockCorrectionPassive, busCfgClusterIfc.Data.GMaxWithoutClockCorrectionPassive);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GNetworkManagementVectorLength, busCfgClusterIfc.Data.GNetworkManagementVectorLength);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GNumberOfMinislots, busCfgClusterIfc.Data.GNumberOfMinislots);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GNumberOfStaticSlots, busCfgClusterIfc.Data.GNumberOfStaticSlots);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GOffsetCorrectionStart, busCfgClusterIfc.Data.GOffsetCorrectionStart);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GPayloadLengthStatic, busCfgClusterIfc.Data.GPayloadLengthStatic);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GSyncNodeMax, busCfgClusterIfc.Data.GSyncNodeMax);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdActionPointOffset, busCfgClusterIfc.Data.GdActionPointOffset);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdBit, busCfgClusterIfc.Data.GdBit);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdCASRxLowMax, busCfgClusterIfc.Data.GdCASRxLowMax);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdCycle, busCfgClusterIfc.Data.GdCycle);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdDynamicSlotIdlePhase, busCfgClusterIfc.Data.GdDynamicSlotIdlePhase);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdMacrotick, busCfgClusterIfc.Data.GdMacrotick);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdMinislot, busCfgClusterIfc.Data.GdMinislot);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdMinislotActionPointOffset, busCfgClusterIfc.Data.GdMinislotActionPointOffset);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdNIT, busCfgClusterIfc.Data.GdNIT);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdSampleClockPeriod, busCfgClusterIfc.Data.GdSampleClockPeriod);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdStaticSlot, busCfgClusterIfc.Data.GdStaticSlot);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdSymbolWindow, busCfgClusterIfc.Data.GdSymbolWindow);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdTSSTransmitter, busCfgClusterIfc.Data.GdTSSTransmitter);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdWakeupSymbolRxIdle, busCfgClusterIfc.Data.GdWakeupSymbolRxIdle);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdWakeupSymbolRxLow, busCfgClusterIfc.Data.GdWakeupSymbolRxLow);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdWakeupSymbolRxWindow, busCfgClusterIfc.Data.GdWakeupSymbolRxWindow);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdWakeupSymbolTxIdle, busCfgClusterIfc.Data.GdWakeupSymbolTxIdle);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.GdWakeupSymbolTxLow, busCfgClusterIfc.Data.GdWakeupSymbolTxLow);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.LongNameDe, busCfgClusterIfc.Data.LongNameDe);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.LongNameEn, busCfgClusterIfc.Data.LongNameEn);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.NumberOfCycles, busCfgClusterIfc.Data.NumberOfCycles);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.NumberOfDynamicCycles, busCfgClusterIfc.Data.NumberOfDynamicCycles);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.NumberOfStaticCycles, busCfgClusterIfc.Data.NumberOfStaticCycles);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.Physical, busCfgClusterIfc.Data.Physical);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.PhysicalLayer, busCfgClusterIfc.Data.PhysicalLayer);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.PhysicalVersion, busCfgClusterIfc.Data.PhysicalVersion);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.ShortName, busCfgClusterIfc.Data.ShortName);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.SingleChannelCRCSelection, busCfgClusterIfc.Data.SingleChannelCRCSelection);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.Speed, busCfgClusterIfc.Data.Speed);
            CopyPropertyValue(kMatrixCluster, busCfgCluster, kMatrixClusterIfcNew.Data.StaticPartLength, busCfgClusterIfc.Data.StaticPartLength);
        }

        /// <summary>
        /// Both accessors share the type parameter T, so a source and target property of different
        /// types cannot be paired at compile time.
        /// </summary>
        private static void CopyPropertyValue<T>(IObjectBase sourceEntity, IObjectBase targetEntity, IDataAccessor<T> sourceDataAcc, IDataAccessor<T> targetDataAcc)
        {
            targetDataAcc.SetValue(targetEntity, sourceDataAcc.GetValue(sourceEntity));
        }

        /// <summary>
        /// Gives the configuration channel the matrix channel's FibexId and Id while keeping Ids
        /// distinct among top-level configuration channels. Any other top-level channel that
        /// already holds the incoming Id first gets a new GUID string. For example, suppose
        /// configuration channels A and B have Ids "x" and "y", and A matches a matrix channel with
        /// Id "y". B is moved to a fresh GUID, and then A takes "y".
        /// </summary>
        private void UpdateFibexIdAndIdOfBusCfgChannel(IObjectBase configChannel, IObjectBase fileChannel)
        {
            IBusCfgChannel channelIfc = this.busCfgEntities.Channel;

            this.fibexIdAccBusCfg.SetValue(configChannel, this.fibexIdAccKMatrixNew.GetValue(fileChannel));
            string idOfComMatrixChannel = this.idAccKMatrixNew.GetValue(fileChannel);
            // The query is deferred, so the Id comparison is evaluated as the foreach enumerates
            // it. The channel being updated is excluded, so its own current Id is never replaced
            // by a GUID.
            var channelsToBeNewlyAssignedId =
                from el in channelIfc.TopNodes.Except(new[] { configChannel })
                where this.idAccBusCfg.GetValue(el).Equals(idOfComMatrixChannel)
                select el;

            foreach (IObjectBase channel in channelsToBeNewlyAssignedId)
            {
                channelIfc.UpdateId(channel, Guid.NewGuid().ToString());
            }

            // This runs only after the conflicting channels have been given new Ids, so the
            // assigned Id is no longer held by another top-level channel.
            channelIfc.UpdateId(configChannel, idOfComMatrixChannel);
        }
    }
}
