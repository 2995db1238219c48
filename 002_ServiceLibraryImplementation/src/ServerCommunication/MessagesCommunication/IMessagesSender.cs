namespace ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication
{
    /// <summary>
    /// Marks the part that sends bus replies to the phone; it works through its own subscriptions,
    /// so holding it is enough.
    /// </summary>
    internal interface IMessagesSender
    {
    }
}
