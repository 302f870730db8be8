/*
 * Holds the base state every datagram carries: a 64-bit ID that is serialised first, and a
 * creation timestamp. It also supplies delivery defaults that subclasses override. DatagramFactory
 * assigns the ID when it builds a datagram; Read then overwrites it with the value found in the
 * stream.
 */
namespace Carbon.Network
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	[DebuggerDisplay("Datagram (Type: {DatagramType}, ID: {DatagramID}, Requirement: {Requirement}, Timescale: {Timescale}, Tenancy: {TenancyAttribute}, AgeInSeconds: {LifetimeToDate}")]
	public abstract class Datagram : IBinaryStreamSerializable
	{
		#region Fields
		
		/// <summary>
		/// Local-time ticks taken when the object is constructed. LifetimeToDate measures age from
		/// this value.
		/// </summary>
		private long mCreationTime = DateTime.Now.Ticks;

		private ulong mDatagramID;

		#endregion

		#region Properties

		public abstract uint DatagramType { get; }

		public ulong DatagramID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => this.mDatagramID;
			[MethodImpl(MethodImplOptions.NoInlining)]
			set => this.mDatagramID = value;
		}

		public long CreationTime
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => this.mCreationTime;
		}

		public virtual DatagramDeliveryRequirement Requirement
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DatagramDeliveryRequirement.Guaranteed;
		}

		public virtual DatagramDeliveryTimescale Timescale
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DatagramDeliveryTimescale.Normal;
		}

		public virtual DatagramTenancyAttribute TenancyAttribute
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DatagramTenancyAttribute.Standard;
		}

		/// <summary>
		/// Defaults to the out-of-band channel; subclasses that need another channel override this.
		/// </summary>
		public virtual DataChannel Channel
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DataChannel.OutOfBand;
		}

		public TimeSpan LifetimeToDate
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DateTime.Now.Subtract(new DateTime(this.CreationTime));
		}
		#endregion

		#region Methods

		/// <summary>
		/// Writes the 8-byte ID. Overrides should call this first so the ID leads the payload, and
		/// Read must consume it in the same position.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void Write(BinaryStreamWriter writer)
		{
			writer.Write(this.mDatagramID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void Read(BinaryStreamReader reader)
		{
			this.mDatagramID = reader.ReadUInt64();
		}

		#endregion
	}
}
