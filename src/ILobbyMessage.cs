namespace Carbon.Network
{
    /// <summary>
    /// Marks the messages that a lobby sends.
    /// </summary>
    public interface ILobbyMessage
    {
    }
}
