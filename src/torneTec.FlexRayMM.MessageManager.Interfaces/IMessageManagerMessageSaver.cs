namespace torneTec.FlexRayMM.MessageManager.Interfaces
{
    /// <summary>
    /// Receives the messages of the tool.
    /// </summary>
    public interface IMessageManagerMessageSaver
    {
        /// <summary>
        /// Saves a message.
        /// </summary>
        /// <param name="id">The identifier of the message.</param>
        /// <param name="priority">The priority of the message.</param>
        /// <param name="sender">The object that sends the message.</param>
        /// <param name="parameters">The values that the message names.</param>
        void SendMessage(MessageIDList id, MessagePriority priority, object sender, params object[] parameters);
    }
}
