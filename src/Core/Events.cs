namespace Carbon.Core.Events
{
    public delegate void EventHandler<T>(T e) where T : EventBase;

    /// <summary>
    /// Base of every event that an event system posts.
    /// </summary>
    public abstract class EventBase
    {
    }

    /// <summary>
    /// Queues posted events and hands them to the handlers added for their type.
    /// </summary>
    public interface IEventSystem
    {
    }
}
