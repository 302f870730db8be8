/*
 * Decides per datagram whether it may pass. It tests the bit of the datagram's channel in a 64-bit
 * mask built by CreateFilter, then keeps or inverts that test according to the mode given at
 * construction. Both mask and mode are fixed once the router is built.
 */
using Carbon.Core;
using Carbon.Core.Concurrency;
using Carbon.Core.IO.Streams;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
    public sealed class ChannelFilteredDatagramRouter : DatagramFilterBase
    {
        #region Public Types
        public enum FilterMode
        {
            Inclusive,   // Allow only identified channels to deliver.
            Exclusive,   // Disallow identified channels, accept all others.
        }

        public struct Filter
        {
            /// <summary>
            /// One bit per channel value, from bit 0 up to bit 63.
            /// </summary>
            public long FilterBits;
        }
        #endregion
        #region Public Static Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Filter CreateFilter(ICollection<DataChannel> channels)
        {
            long filterBits = 0;
            foreach(var channel in channels)
            {
                // Each channel sets bit 1 << value, so channels 1 and 3 give 0b1010 = 10;
                // duplicates change nothing, and an empty collection gives 0.
                filterBits |= 1L << (int)channel;
            }

            return new Filter{FilterBits = filterBits};
        }
        #endregion
        #region Instance Variables
        private Filter mFilter;
        private FilterMode mFilterMode;
        #endregion
        #region Constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ChannelFilteredDatagramRouter(FilterMode filterMode
                                           , Filter     filter)
        : base()
        {
            mFilter           = filter;
            mFilterMode       = filterMode;

            return;
        }
        #endregion
        #region DatagramFilterBase
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool AllowDatagram(IEndpoint  endpoint
                                              , Datagram datagram)
        {
            long channelBit   = 1L << (int)datagram.Channel;
            bool filterResult = ((mFilter.FilterBits & channelBit) != 0);

            // With a mask of 0, Inclusive rejects every datagram and Exclusive passes every one.
            if(mFilterMode == FilterMode.Inclusive)
            {
                return filterResult;
            }
            else
            {
                return !filterResult;
            }
        }
        #endregion
    }
}
