namespace Carbon.Network
{
    /// <summary>
    /// Base of the messages that a session sends to its group, on the session channel.
    /// </summary>
    public abstract class SessionMessageBase : PlayerGroupMessageBase
    {
        public override DataChannel DeliveryChannel => DataChannel.Session;

        protected SessionMessageBase(ulong destinationGroupID)
            : base(destinationGroupID)
        {
        }
    }
}
