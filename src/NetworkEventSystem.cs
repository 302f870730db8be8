namespace Carbon.Network
{
	using Type = System.Type;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using Core.Events;

	#region NetworkEventSystem (class)

	/// <summary>
	/// Queues posted events and hands them to listeners on Update. Handlers are looked up by the
	/// event's exact runtime type, so a handler added for a base type never receives derived
	/// events.
	/// </summary>
	public class NetworkEventSystem : IEventSystem
	{
		#region NetworkEventPosterBase (class)

		// helper class for the queuing system, just a common interface for the event poster.
		private abstract class NetworkEventPosterBase
		{
			/// <summary>
			/// True when no handler is attached to this poster.
			/// </summary>
			public abstract bool IsEmpty { get; }
			public abstract void PostEvent( EventBase eventBase );
		}

		#endregion          // NetworkEventPosterBase (class)

		#region NetworkEventPoster<T> (class)

		// helper class for the queuing system, stores event receiver references.
		// allows you to post events with very minimal copying or casting.
		private class NetworkEventPoster<T> : NetworkEventPosterBase
			where T : EventBase 
		{
			private event EventHandler<T> mListeners;

			/// <summary>
			/// Snapshot of the delegate list, refreshed on every add and remove. PostEvent invokes
			/// this copy, so the handlers called during one post stay the same even if the list
			/// changes.
			/// </summary>
			private EventHandler<T> mCachedListeners;
			
			public event EventHandler<T> Listeners
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				add   
				{ 
					this.mListeners += value; 
					mCachedListeners = this.mListeners;
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				remove
				{
					this.mListeners -= value; 
					mCachedListeners = this.mListeners;
				}
			}

			public override bool IsEmpty
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return this.mListeners == null;
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void PostEvent( EventBase eventBase )
			{
				// The "as" cast only yields null if an event is stored under another type's
				// poster. The key is always the event's own type, so that never happens.
				if( this.mCachedListeners != null)
					this.mCachedListeners( eventBase as T );
			}
		}

		#endregion          // NetworkEventPoster<T> (class)

		protected readonly object mLockObject = new object();
		
		// this collection maps from event types to pre-casted event posters.
		private readonly Dictionary<Type, NetworkEventPosterBase> mHandlers = new Dictionary<Type, NetworkEventPosterBase>();
		
		// stores a reference of all our events so that the garbage collector doesn't dispose of the objects.
		private readonly List<EventBase> mEvents = new List<EventBase>();

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Post(EventBase eventBase)
		{
			// Lookup uses the exact runtime type, matching the key AddHandler<T> registers under
			// typeof(T).
			var eventType = eventBase.GetType();
			var eventBasePoster = GetEventPosterBase(eventType);

			// Events of a type that has never had a handler added are dropped here and never
			// queued.
			if (eventBasePoster == null)
				return;

			// queue our events to be handled at the next event system update tick.
			// additionally, we store a reference to them so they don't get garbage collected.
			lock (mLockObject)
			{
				this.mEvents.Add(eventBase);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddHandler<T>(EventHandler<T> handler) where T : EventBase
		{
			var eventType = typeof(T);
			// Creates the poster on first use, so the type stays registered even after its last
			// handler is removed.
			var eventPoster = GetEventPoster<T>(eventType);

			eventPoster.Listeners += handler;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveHandler<T>(EventHandler<T> handler) where T : EventBase
		{
			var eventType = typeof(T);
			var eventPoster = GetEventPoster<T>(eventType);

			eventPoster.Listeners -= handler;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveAllHandlers()
		{
			lock (mLockObject)
			{
				// Drops every poster and every queued event. Handlers must be added again before
				// anything is delivered.
				this.mHandlers.Clear();
				this.mEvents.Clear();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Update()
		{
			// Handlers run while this lock is held. Monitor locks are reentrant, so a handler on
			// this thread can still call Post; that event lands in the cleared queue and is
			// delivered next tick.
			lock (mLockObject)
			{
				// listeners may be trying to post new events while we process. so we move the
				// existing posted events out of the queue and clear the queue prior to processing
				// any events or we'll get an InvalidOperationException: 'Collection changed'.
				// Note: we don't dispose here, EventPool may need the object references after the Update tick.
				var pendingEvents = this.mEvents.ToArray();
				this.mEvents.Clear();

				// process events.
				foreach (var eventBase in pendingEvents)
				{
					var eventType = eventBase.GetType();
					// A handler can clear or change the poster table mid-loop, so the poster is
					// fetched again for each event.
					var eventPoster = GetEventPosterBase(eventType);

					if (eventPoster == null)
						continue;

					eventPoster.PostEvent(eventBase);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private NetworkEventPosterBase GetEventPosterBase(Type type)
		{
			// Returns null for unknown types instead of throwing, so Post and Update can skip
			// them. The lookup takes the lock that guards every write to the table.
			lock (mLockObject)
			{
				if (!this.mHandlers.TryGetValue(type, out var networkEventPosterBase))
					return null;

				return networkEventPosterBase;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private NetworkEventPoster<T> GetEventPoster<T>(Type type) where T : EventBase
		{
			NetworkEventPosterBase networkEventPosterBase;
			
			// The lookup and the insert share one lock, so two threads adding the first handler
			// for a type get the same poster.
			lock (mLockObject)
			{
				if (!this.mHandlers.TryGetValue(type, out networkEventPosterBase))
				{
					// create a new one
					var eventHandlerList = new NetworkEventPoster<T>();

					this.mHandlers.Add(type, eventHandlerList);

					return eventHandlerList;
				}
			}

			// The cast holds because the poster stored under typeof(T) was created as
			// NetworkEventPoster<T>.
			return (NetworkEventPoster<T>) networkEventPosterBase;
		}


	}

		#endregion

	#endregion
}
