/*
 * Maps numeric datagram type IDs to builder delegates and keeps one object pool per registered
 * type. It stamps each built datagram with an ID made from a running counter and the factory ID.
 * Initialize must run before any other member, because the two dictionaries are created there.
 * Type IDs start at 8 and rise past the highest ID registered. A reader-based build first consumes
 * the 4-byte type ID and then builds the matching datagram. Released datagrams go back to the pool
 * for their type.
 */
namespace Carbon.Network
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using Core;
	using Core.IO.Streams;
	using Core.Pooling;

	#region DatagramFactory (class)

	public sealed class DatagramFactory
	{
		#region Delegates
		
		public delegate Datagram DatagramBuilderDelegate();
		
		#endregion
		
		#region Constants
		
		private const int kInitialBuilderStoreSize = 128;
		
		/// <summary>
		/// A pool size of 0 is passed to each new ObjectPool unless the caller supplies another
		/// size.
		/// </summary>
		private const int kInitialBuilderPoolSize = 0;
		
		public const uint kInvalidDatagramType = UInt32.MaxValue;

		#endregion
		
		#region Fields
		
		private Dictionary<uint, DatagramBuilderDelegate> mBuilderStore;
        
		private uint mFactoryID = 0;

		private Dictionary<uint, ObjectPool<object>> mDatagramPools;
        
		/// <summary>
		/// Next type ID handed out by AddDatagramBuilder. It starts at 8, and registering any ID at
		/// or above it moves it to that ID plus one.
		/// </summary>
		private uint mNextDatagramType = 8;
        
		/// <summary>
		/// Running counter that forms the upper 32 bits of datagram IDs. Only non-pooled builds
		/// advance it.
		/// </summary>
		private uint mNextDatagramID = 8;
		
		/// <summary>
		/// Remembers the CLR type built by the previous VerifyDatagram call, so consecutive calls
		/// can be compared.
		/// </summary>
		private Type mLastTypeReconstructed;
		
		#endregion

		#region Properties

		/// <summary>
		/// Equals one above the highest type ID registered, or 8 if none is higher. ClearBuilders
		/// does not lower it.
		/// </summary>
		public uint DatagramTypeIDSpan
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => this.mNextDatagramType;
		}
		
		#endregion

		#region Methods
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Datagram DefaultBuilder<TDatagram>() where TDatagram : ConcreteDatagram<TDatagram>, new()
		{
			return new TDatagram();
		}

		/// <summary>
		/// The returned delegate looks up the pool when it is invoked, not when it is created. It
		/// throws KeyNotFoundException if no pool exists by then for TDatagram's type.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public DatagramBuilderDelegate MakePooledBuilder<TDatagram>()
			where TDatagram : ConcreteDatagram<TDatagram>
		{
			return () =>
			{
				var objectPool = this.mDatagramPools[DatagramHelper<TDatagram>.DatagramType];
				return (Datagram) objectPool.Checkout();
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Initialize()
		{
			this.mBuilderStore = new Dictionary<uint, DatagramBuilderDelegate>(kInitialBuilderStoreSize);
			this.mDatagramPools = new Dictionary<uint, ObjectPool<object>>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CanBuild(uint datagramTypeID)
		{
			return this.mBuilderStore.ContainsKey(datagramTypeID);
		}

		/// <summary>
		/// Uses the current next type ID. The registration then moves the counter up by one: on a
		/// fresh factory the first call returns 8 and the second returns 9.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public uint AddDatagramBuilder(DatagramBuilderDelegate datagramBuilder, 
			int datagramPoolSize = kInitialBuilderPoolSize)
		{
			var datagramTypeID = this.mNextDatagramType;
            
			this.RegisterDatagramBuilder(datagramTypeID, datagramBuilder, datagramPoolSize);
			return datagramTypeID;
		}

		/// <summary>
		/// Duplicates are logged and ignored, so the first builder and pool for an ID stay in
		/// place. Registering ID 20 on a fresh factory moves the next type ID from 8 to 21.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RegisterDatagramBuilder(uint datagramTypeId, DatagramBuilderDelegate datagramBuilder, 
			int datagramPoolSize = kInitialBuilderPoolSize)
		{
			if (!this.mBuilderStore.ContainsKey(datagramTypeId))
			{
				this.mBuilderStore.Add(datagramTypeId, datagramBuilder);
				
				if (datagramTypeId >= this.mNextDatagramType)
				{
					this.mNextDatagramType = datagramTypeId + 1;
				}

				// The pool creates objects through the builder. Its reset delegate casts each
				// object to IReusable, so pooled types need that interface.
				var objectPool = new ObjectPool<object>(datagramPoolSize, () => datagramBuilder(), obj => ((IReusable)obj).ResetObject());
				this.mDatagramPools.Add(datagramTypeId, objectPool);
			}
			else
			{
				Console.WriteLine("[DatagramFactory]: [BuilderStore]: Already contains an entry using datagram type id {0}", datagramTypeId); 
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ClearDatagramBuilder(uint datagramTypeId)
		{
			if (this.mBuilderStore.ContainsKey(datagramTypeId))
			{
				this.mBuilderStore.Remove(datagramTypeId);
				this.mDatagramPools.Remove(datagramTypeId);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ClearBuilders()
		{
			this.mDatagramPools.Clear();
			this.mBuilderStore.Clear();
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unregistered ID. Each call advances the ID counter
		/// before stamping the datagram.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Datagram BuildDatagram(uint datagramTypeId)
		{
			var datagram = this.mBuilderStore[datagramTypeId]();
			this.GenerateDatagramID(datagram, false);
			return datagram;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public TDatagram BuildDatagram<TDatagram>()
			where TDatagram : ConcreteDatagram<TDatagram>, new()
		{
			return (TDatagram)this.BuildPooledDatagram<TDatagram>();
		}

		/// <summary>
		/// Consumes the 4-byte type ID and returns the datagram without calling Read, leaving the
		/// body in the reader. On an unknown type, or when the builder returns null, it drains
		/// every remaining byte and returns null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Datagram BuildDatagram(BinaryStreamReader reader)
		{
			var datagramTypeId = reader.ReadUInt32();
			
			if (!this.CanBuild(datagramTypeId))
			{
				Trace.TraceWarning( $"[DatagramFactory]: [BuildDatagram]: couldn't find builder for datagram type {datagramTypeId} in datagramstore." );
				while (reader.BytesAvailable > 0)
				{
					reader.ReadByte();
				}

				return null;
			}
			
			var datagram = this.BuildDatagram(datagramTypeId);

			if (datagram != null) return datagram;
			
			Trace.TraceWarning( $"[DatagramFactory]: [BuildDatagram]: didn't construct datagram with type id [{datagramTypeId}]" );

			while (reader.BytesAvailable > 0)
			{
				reader.ReadByte();
			}
				
			return null;

		}

		/// <summary>
		/// Reads a serialised datagram's type ID and gives the deserializer that builds and reads
		/// the datagram; false when no builder has that ID.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DisambiguateDatagram(BinaryStreamReader reader, bool peek, out uint datagramTypeId, out Func<BinaryStreamReader, Datagram> deserializer)
		{
			var typeId = datagramTypeId = reader.ReadUInt32();

			// The deserializer captures typeId. Each call builds a fresh datagram with a newly
			// generated ID, which Datagram.Read then replaces with the ID stored in the stream.
			deserializer = this.CanBuild(typeId) ? r => { var datagram = this.BuildDatagram(typeId); datagram.Read(r); return datagram; } : null;
			return deserializer != null;
		}

		/// <summary>
		/// Null is ignored. A datagram whose type has no pool is dropped silently because the
		/// KeyNotFoundException is caught.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ReleaseDatagram(Datagram datagram)
		{
			if (datagram == null)
			{
				return;
			}
			
			var datagramTypeId = datagram.DatagramType;
			try
			{
				this.mDatagramPools[datagramTypeId].Release(datagram);
			}
			catch (KeyNotFoundException)
			{

			}
		}

		/// <summary>
		/// Builds a candidate from the registered builder and compares DatagramType values. An
		/// unregistered type throws KeyNotFoundException. It warns when two consecutive calls build
		/// the same CLR type.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool VerifyDatagram(Datagram datagram)
		{
			var builder = this.mBuilderStore[datagram.DatagramType];
            
			var candidateDatagram = builder.Invoke();

			if (this.mLastTypeReconstructed == null)
			{
				 this.mLastTypeReconstructed = candidateDatagram.GetType();
			}
			else
			{
				if (this.mLastTypeReconstructed == candidateDatagram.GetType())
				{
					Trace.TraceWarning($"[{nameof(DatagramFactory)}]: [WARNING]: Datagram type—{DatagramHelper.DatagramTypeName( this.mLastTypeReconstructed )}—has remained the same as {DatagramHelper.DatagramTypeName(candidateDatagram.GetType())}, check that it's being updated before restoration." );
				}
				
				this.mLastTypeReconstructed = candidateDatagram.GetType();
			}
			
			return datagram.DatagramType == candidateDatagram.DatagramType;
		}

		private readonly uint[] kSigningBits = {0x000000FF, 0x0000FF00, 0x00FF0000, 0xFF000000};
		
		/// <summary>
		/// The ID puts the counter in the high 32 bits and the factory ID in the low bits. With
		/// counter 9 and factory ID 0 the result is 9 &lt;&lt; 32 = 38654705664. Pooled builds
		/// reuse the current counter without advancing it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void GenerateDatagramID(Datagram datagram, bool isPooled)
		{
			if (!isPooled)
			{
				++this.mNextDatagramID;
			}
			
			datagram.DatagramID = (ulong) this.mNextDatagramID << 32 | this.mFactoryID;
		}

		/// <summary>
		/// Logs an error and returns null when TDatagram's type was never registered. Otherwise it
		/// checks an object out of that type's pool.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Datagram BuildPooledDatagram<TDatagram>()
			where TDatagram : ConcreteDatagram<TDatagram>
		{
			if (this.mDatagramPools.ContainsKey(DatagramHelper<TDatagram>.DatagramType) == false)
			{
				Trace.TraceError($"{this.GetType()}: ERROR: Datagram pool could not find a matching datagram pool for requested datagram type: {DatagramHelper.DatagramTypeName<TDatagram>()}.");
				return null;
			}
			
			var datagram = (Datagram)this.mDatagramPools[DatagramHelper<TDatagram>.DatagramType].Checkout();
			this.GenerateDatagramID(datagram, true);
			
			return datagram;
		}

		#endregion
	}

	#endregion
}
