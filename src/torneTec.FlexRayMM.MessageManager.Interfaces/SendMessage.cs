namespace torneTec.FlexRayMM.MessageManager.Interfaces
{
    /// <summary>
    /// Writes a message.
    /// </summary>
    /// <param name="id">The identifier of the message.</param>
    /// <param name="priority">The priority of the message.</param>
    /// <param name="sender">The object that sends the message.</param>
    /// <param name="parameters">The values that the message names.</param>
    public delegate void SendMessage(MessageIDList id, MessagePriority priority, object sender, params object[] parameters);
}
