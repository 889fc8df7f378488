/*
 * Finds channels in the bus configuration that have no channel of the same FlexRay channel name
 * among the new matrix's top-level channels. Each such channel is reported with a verbose message,
 * and its port children are gathered into one set. Once every channel has been checked, that set
 * goes to the port update supporter in a single RemoveInvalidPorts call.
 */
namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter 
{
    using System.Collections.Generic;
    using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using TorneTec.Hbc.Data;
    using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

    /// <summary>
    /// Updates channels.
    /// </summary>
    internal class ChannelUpdateSupporter 
        : AbstractUpdateSupporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelUpdateSupporter"/> class.
        /// </summary>
        /// <param name="updateSupporterParameterObject">The update supporter parameter object.</param>
        public ChannelUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject) 
            : base(updateSupporterParameterObject)
        {
        }

        internal void PerformUpdate()
        {
            // A set, so that each port child is collected once even if it is reached more than
            // once.
            HashSet<IObjectBase> innerChildrenToBeRemoved = new HashSet<IObjectBase>();

            foreach (var channelInConfig in this.busCfgEntities.Channel.TopNodes)
            {
                bool isInFile = false;

                // Matching uses only the one-character channel name, not Id or FibexId. A name
                // match anywhere among the new top nodes keeps the channel.
                foreach (var channelInFile in this.kMatrixEntitiesNew.Channel.TopNodes)
                {
                    // Both names are read again on every pass of the inner loop, so the cost grows
                    // with configuration channels times file channels.
                    char channelNameOfConfig = this.busCfgEntities.Channel.Data.FlexRayChannelName.GetValue(channelInConfig).Value;
                    char channelNameOfFile = this.kMatrixEntitiesNew.Channel.Data.FlexRayChannelName.GetValue(channelInFile).Value;

                    if (channelNameOfConfig.Equals(channelNameOfFile))
                    {
                        isInFile = true;
                        break;
                    }
                }

                // If the new matrix has no channels at all, every configuration channel ends up
                // here.
                if (!isInFile)
                {
                    this.sendMessageDelegate(MessageIDList.ChannelUpdateChannelNotDefinedInNewComMatrix, MessagePriority.Verbose, this, new object[] { this.busCfgEntities.Channel.Data.FlexRayChannelName.GetValue(channelInConfig) });
                    foreach (IObjectBase innerChild in this.busCfgEntities.Channel.Relations.IsParentOfBusCfgAbstractPort.Children(channelInConfig))
                    {
                        innerChildrenToBeRemoved.Add(innerChild);
                    }
                }
            }

            // This call runs even when the set is empty, for example when every channel was found
            // in the file.
            this.UpdateSupporterParameterObject.PortUpdateSupporter.RemoveInvalidPorts(innerChildrenToBeRemoved);
        }
    }
}
