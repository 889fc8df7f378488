/*
 * Declares one enum of message identifiers whose members carry implicit integer values taken from
 * their declaration order.
 */
namespace torneTec.FlexRayMM.MessageManager.Interfaces
{
    /// <summary>
    /// Identifies the messages of the FlexRay configuration update.
    /// </summary>
    public enum MessageIDList
    {
        /// <summary>
        /// No member sets an explicit value, so each takes its position counted from zero: this one
        /// is 0 and the next is 1. Inserting or reordering members shifts the numbers of every
        /// later member.
        /// </summary>
        UpdateBusConfigurationStarted,
        UpdateBusConfigurationOk,
        UpdateNotCompleted,
        UpdateConfigurationFailed,
        WorkaroundUpdateConfiguration,
        FC_COMMATRIXFILEFORMATCHANGED,
        FC_COMMATRIXFILEVERSIONNOTSUPPORTED,
        FC_RELATEDCOMMATRIXFILEVERSIONSTATUS,
        ClusterUpdateNotPossible,
        ClusterUpdateParameterIncompliantCritical,
        ClusterUpdateParameterIncompliantUncritical,
        MsgClusterUpdateImportSolution2AutoFix,
        ChannelUpdateChannelNotDefinedInNewComMatrix,
        WrongEcu,
        WrongEcuPort,
        WrongEcuInPort,
        UpdateDeleteTxFrame,
        UpdateDeleteRxFrame,
        UpdateDeleteTxSignal,
        UpdateDeleteRxSignal,
        /// <summary>
        /// Counting from the first member, this one is 20.
        /// </summary>
        MsgU1612,
        MsgU1614,
        MsgU1617,
        MsgU1618,
        MsgU1619,
        MsgU1621,
        MsgU1624,
        MsgU1625,
        MsgU1626,
        MsgU1627,
        MSG_IUM_BC_SIGNALS_DELETED,
        MSG_IUM_BC_SIGNAL_A_VALUE_DISAB,
        MSG_IUM_BC_SIGNAL_A_VALUE_ENABLIN,
        SelectKMatrixFrameForSimulationAutomatically,
        /// <summary>
        /// As the last member, this one is 34.
        /// </summary>
        KmatrixChangedFaultyKeyFrameTypeParameter,
    }
}
