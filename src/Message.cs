namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	/// <summary>
	/// Base for every network message. Delivery defaults to guaranteed and standard tenancy, and subclasses
	/// override only what differs.
	/// </summary>
	public abstract class Message : INetworkMessage, IBinaryStreamSerializable
	{
		#region Properties

		/// <summary>
		/// MessageType is the key NetworkMessageFactory registers builders under.
		/// </summary>
		public abstract MessageType UniqueType { get; }

		public abstract DataChannel DeliveryChannel { get; }
		
		public virtual DatagramDeliveryRequirement DeliveryRequirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DatagramDeliveryRequirement.Guaranteed;
		}

		public virtual DatagramTenancyAttribute DeliveryTenancy
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DatagramTenancyAttribute.Standard;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Empty, so a message type that overrides neither method adds no bytes of its own.
		/// Overrides call the base first to keep field order.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void Write(BinaryStreamWriter writer)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void Read(BinaryStreamReader reader)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			// Prints the runtime class and the UniqueType value, for example
			// "Carbon.Network.LobbyChatMessage: UniqueType=LobbyChat".
			return $"{this.GetType()}: UniqueType={this.UniqueType}";
		}

		#endregion
	}
}
