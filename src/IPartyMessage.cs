namespace Carbon.Network
{
    /// <summary>
    /// Marks the messages that a party sends.
    /// </summary>
    public interface IPartyMessage
    {
    }
}
