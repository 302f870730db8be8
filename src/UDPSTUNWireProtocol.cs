/*
 * Runs STUN binding transactions over UDP as an IWireProtocol. A caller builds a 36-byte request
 * with CreateBindingRequest and the attribute writers, and SendRequest records it under a context
 * key. SerializePacket writes whichever request is due and schedules its retransmission at
 * doubling intervals. DeserializePacket matches an incoming binding response to a pending request
 * by its 12-byte transaction ID, stores it and raises OnTransactionResponseReceived. The handler
 * reads attributes through ReadResponseBegin and the response readers, built on ConsumeTLVField's
 * padded type-length-value decoding, then calls ReadResponseEnd to drop the transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Carbon.Core.IO.Streams;
using Carbon.Core;

namespace Carbon.Network
{
   public sealed class UDPSTUNWireProtocol
      : IWireProtocol
   {
      #region public enumerants

      /// <summary>
      /// Members carry the numeric STUN error codes because ReadErrorAttribute casts
      /// class*100+number straight to this type; a code without a named member, such as 403, keeps
      /// its number.
      /// </summary>
      public enum Errno
         : int
      {
         Invalid = 0,
         TryAlternate = 300,
         BadRequest = 400,
         Unauthorized = 401,
         UnknownAttribute = 420,
         StaleNonce = 438,
         ServerError = 500,
      }

      public class ErrorInformation
      {
         public Errno              Code;
         public string             Phrase;
      }

      /// <summary>
      /// Decoded attribute kinds; DecodeType maps wire codes to them, and EncodeType maps back only
      /// the four it supports.
      /// </summary>
      public enum AttributeType
         : int
      {
         AlternateServer,
         MappedAddress,
         XorMappedAddress,
         OtherAddress,
         SourceAddress,
         ChangeRequest,
         ResponsePort,
         UnknownAttributeList,
         ErrorCode,
         Software,
         Unsupported,
         Unknown,
      }

      #endregion
      #region public types

      /// <summary>
      /// Cursor over a stored response: Offset is the read position in Response, and Size is its
      /// total length. Being a struct, a copy passed by value advances independently of the
      /// caller's.
      /// </summary>
      public struct TransactionResponseReadToken
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         internal TransactionResponseReadToken(byte[] response, byte[] transactionID)
         {
            this.Offset = 0;
            this.Response = response;
            this.TransactionID = transactionID;
            this.Size = response.Length;
         }

         internal byte[] Response;
         internal byte[] TransactionID;
         internal int Size;
         internal int Offset;
      }

      /// <summary>
      /// Size counts the attribute bytes written after the 20-byte header, while Request is the
      /// whole fixed buffer.
      /// </summary>
      public struct TransactionRequestWriteToken
      {
         internal byte[] Request;
         internal byte[] TransactionID;
         internal int Size;
      }

      public delegate void TransactionResponseReceivedDelegate(
         object contextKey,
         Guid transactionID);

      /// <summary>
      /// Raised from DeserializePacket, after the response has been stored, with the context key
      /// the request was sent under and its Guid, so a handler can call ReadResponseBegin at once.
      /// </summary>
      public event TransactionResponseReceivedDelegate OnTransactionResponseReceived;

      #endregion
      #region private constants

      /// <summary>
      /// Bits that must be zero in the first header word: the two top bits of the message type and
      /// the two low bits of the length, which STUN keeps a multiple of 4.
      /// </summary>
      private const uint   kSTUNHeaderMask                     = 0xC0000003;
      private const uint   kMagicCookie                        = 0x2112A442;
      private const ushort kBindingRequest                     = 0x0001;
      private const ushort kBindingResponse                    = 0x0101;
      private static readonly byte[] kMagicCookieHBO           = BitConverter.GetBytes(kMagicCookie);
      private static readonly byte[] kMagicCookieNBO           = kMagicCookieHBO;

      #endregion
      #region private fields

      static readonly TraceLogger sTrace                       = TraceLogger.Factory(TraceLogger.kAppRoot, TraceLogger.kNetwork, TraceLogger.kNetGeneral);
      /// <summary>
      /// Delay before the next send, indexed by how many sends have already happened; see
      /// SerializePacket.
      /// </summary>
      private static readonly TimeSpan[] kRetransmitGenerationIntervals;
      private static readonly Random sRand;
      /// <summary>
      /// Per context key, the transactions sent under it.
      /// </summary>
      private Dictionary<object, Context> mContexts;

      #endregion
      #region private types

      private sealed class Context
      {
         public Dictionary<Guid, TransactionMemento> mActiveTransactions;
      }

      /// <summary>
      /// One request's encoded payload, its response once matched, and its retransmission state;
      /// NextTransmitTime starts at 0, so a new request is due immediately.
      /// </summary>
      private sealed class TransactionMemento
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         public TransactionMemento(byte[] payload, int payloadSize)
         {
            Payload = payload;
            PayloadSize = payloadSize;
         }

         public readonly byte[]  Payload;
         public readonly int     PayloadSize;
         public byte[]           Response;
         public int              Generation;
         public long             LastTransmitTime;
         public long             NextTransmitTime;
      }

      #endregion
      #region IWireProtocol interface

      [MethodImpl(MethodImplOptions.NoInlining)]
      public UDPSTUNWireProtocol()
      {
         mContexts = new Dictionary<object, Context>();
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      static UDPSTUNWireProtocol()
      {
         kRetransmitGenerationIntervals = new TimeSpan[]
         {
            TimeSpan.FromMilliseconds(500.0),
            TimeSpan.FromMilliseconds(1000.0),
            TimeSpan.FromMilliseconds(2000.0),
            TimeSpan.FromMilliseconds(4000.0),
         };
         sRand = new Random();
      }

      public byte ProtocolID
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         get { return TransportProtocol.kUnreliableUDP; }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void CreateSerializationContext(object contextKey)
      {
         // Dictionary.Add throws ArgumentException when the key already has a context.
         mContexts.Add(contextKey, new Context() {
            mActiveTransactions = new Dictionary<Guid, TransactionMemento>(),
         });
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void DestroySerializationContext(object contextKey)
      {
         // Drops the context together with all its pending transactions, so later packets no
         // longer match them.
         mContexts.Remove(contextKey);
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool IsContextActive(object contextKey)
      {
         return mContexts.ContainsKey(contextKey);
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void QueueForSerialization(
         object contextKey,
         Datagram datagram)
      {
         // Requests go out through SendRequest and SerializePacket rather than as queued
         // datagrams.
         throw new NotSupportedException();
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool IsDataQueuedForSerialization(
         object contextKey)
      {
         // True when an unanswered request's send time has come, whether or not it fits the next
         // packet budget.
         return FindDueTransaction(contextKey, DateTime.UtcNow.GetElapsedMS()) != null;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void SerializePacket(
         object contextKey,
         BinaryStreamWriter packetWriter,
         uint packetBudget)
      {
         // one STUN message per packet: the request whose (re)transmission is due
         long now = DateTime.UtcNow.GetElapsedMS();
         TransactionMemento m = FindDueTransaction(contextKey, now);
         // An oversized request is left due unchanged, so a later call with enough budget sends
         // it.
         if (m == null || m.PayloadSize > packetBudget)
         {
            return;
         }
         packetWriter.WriteByteRange(m.Payload, 0, m.PayloadSize);
         m.LastTransmitTime = now;
         // Sends happen at 0, 0.5, 1.5, 3.5 and 7.5 s after the first. The fifth send finds
         // Generation 4, past the last interval, and sets long.MaxValue, so the request is never
         // sent again but stays in the table.
         m.NextTransmitTime = m.Generation < kRetransmitGenerationIntervals.Length
            ? now + (long)kRetransmitGenerationIntervals[m.Generation].TotalMilliseconds
            : long.MaxValue;
         m.Generation++;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool DeserializePacket(
         object contextKey,
         BinaryStreamReader packetReader)
      {
         byte[] data = packetReader.ReadBytes(checked((int)packetReader.BytesAvailable));
         // TestSample runs first, so a packet under 8 bytes returns false before data[0] and
         // data[1] are indexed; only the success type 0x0101 passes.
         if (TestSample(new MemoryStream(data)) == false ||
            ((data[0] << 8) | data[1]) != kBindingResponse)
         {
            return false;
         }
         // Header length field plus the 20-byte header; a length of 12 gives 32, and any trailing
         // bytes past that are left out of the stored copy.
         int size = 20 + ((data[2] << 8) | data[3]);
         if (size > data.Length)
         {
            return false;
         }

         // match the transaction: the response may come from another address of the server
         // (CHANGE-REQUEST), so every context is searched
         foreach (KeyValuePair<object, Context> context in mContexts)
         {
            foreach (KeyValuePair<Guid, TransactionMemento> transaction in context.Value.mActiveTransactions)
            {
               TransactionMemento m = transaction.Value;
               // Already answered transactions are skipped, so a duplicate response finds no match
               // and returns false.
               bool match = m.Response == null;
               // Compares bytes 8 to 19, the transaction ID that CreateBindingRequest copied from
               // the first 12 bytes of the Guid.
               for (int i = 8; match && i < 20; i++)
               {
                  match = m.Payload[i] == data[i];
               }
               if (match)
               {
                  m.Response = new byte[size];
                  Array.Copy(data, m.Response, size);
                  // Returns straight after the handler, so enumeration does not resume even if the
                  // handler removed the transaction.
                  OnTransactionResponseReceived?.Invoke(context.Key, transaction.Key);
                  return true;
               }
            }
         }
         return false;
      }

      /// <summary>
      /// True when the sample at the stream's position starts with a STUN header: the two top
      /// bits and the length's two low bits clear, and the magic cookie.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool TestSample(MemoryStream sample)
      {
         byte[] header = new byte[8];
         long position = sample.Position;
         int read = sample.Read(header, 0, 8);
         sample.Position = position;
         if (read < 8)
         {
            return false;
         }
         // Bytes combine big-endian: 00 01 00 0C yields 0x0001000C, whose masked bits are all
         // zero.
         uint first = ((uint)header[0] << 0x18) | ((uint)header[1] << 0x10) | ((uint)header[2] << 0x08) | header[3];
         uint cookie = ((uint)header[4] << 0x18) | ((uint)header[5] << 0x10) | ((uint)header[6] << 0x08) | header[7];
         return (first & kSTUNHeaderMask) == 0 && cookie == kMagicCookie;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public int EnumerateExtractableDatagrams(object contextKey)
      {
         // responses are handed over through OnTransactionResponseReceived, never as datagrams
         return 0;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void ExtractDatagrams(
         object contextKey,
         DatagramFactory factory,
         ICollection<Datagram> outPackets)
      {
         // responses are handed over through OnTransactionResponseReceived, never as datagrams
      }

      #endregion
      #region public methods

      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool ReadResponseBegin(
         object contextKey,
         Guid transactionID,
         out TransactionResponseReadToken token)
      {
         // Defaulted first because the out token must also be set on the false paths.
         token = default(TransactionResponseReadToken);

         // The indexer throws KeyNotFoundException when the context has been destroyed.
         Dictionary<Guid, TransactionMemento> activeTransactions = mContexts[contextKey].mActiveTransactions;
         TransactionMemento m;
         // False both for an unknown transaction and for one whose response has not arrived yet.
         if (activeTransactions.TryGetValue(transactionID, out m) == false || m.Response == null)
         {
            return false;
         }
         token = new TransactionResponseReadToken(
            response:      m.Response,
            transactionID: transactionID.ToByteArray());

         // discard leading 20-byte header, attributes follow
         token.Offset = 20;

         // the transaction stays until ReadResponseEnd, so several reads may begin on one response
         return true;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void ReadResponseEnd(
         object contextKey,
         Guid transactionID)
      {
         // Afterwards neither ReadResponseBegin nor DeserializePacket can find this transaction.
         mContexts[contextKey].mActiveTransactions.Remove(transactionID);
      }

      /// <summary>
      /// Lazily yields the type of each attribute. It works on its own copy of the token, so the
      /// caller's Offset does not move, and a malformed attribute ends the sequence with
      /// EndOfStreamException.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static IEnumerable<AttributeType> EnumerateAttributes(TransactionResponseReadToken token)
      {
         byte[] data = token.Response;
         // With Offset at 20, as ReadResponseBegin leaves it, this is Size, the end of the
         // response. Because lengths are multiples of 4 and each attribute advances by a padded
         // multiple of 4, a 32-byte response steps from 20 exactly to 32.
         int endOffset = checked(token.Offset + token.Size - 20);
         using (TraceLogger.GetScope())
         {
            while (token.Offset != endOffset)
            {
               yield return PeekNextAttributeType(data, ref token.Offset);
            }
         }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static void CreateBindingRequest(out UDPSTUNWireProtocol.TransactionRequestWriteToken token)
      {
         token = new TransactionRequestWriteToken()
         {
            Request = new byte[20 + 8 + 8],
            TransactionID = Guid.NewGuid().ToByteArray(),
            Size = 0,
         };
         byte[] data = token.Request;
         int offset = 0;
         // header request
         data[offset + 0] = (byte)((kBindingRequest >> 0x08) & 0xC0);
         data[offset + 1] = (byte)((kBindingRequest >> 0x00) & 0xFF);
         // magic cookie
         data[offset +  4] = (byte)((kMagicCookie >> 0x18) & 0xFF);
         data[offset +  5] = (byte)((kMagicCookie >> 0x10) & 0xFF);
         data[offset +  6] = (byte)((kMagicCookie >> 0x08) & 0xFF);
         data[offset +  7] = (byte)((kMagicCookie >> 0x00) & 0xFF);
         // transaction id
         data[offset +  8] = token.TransactionID[ 0];
         data[offset +  9] = token.TransactionID[ 1];
         data[offset + 10] = token.TransactionID[ 2];
         data[offset + 11] = token.TransactionID[ 3];
         data[offset + 12] = token.TransactionID[ 4];
         data[offset + 13] = token.TransactionID[ 5];
         data[offset + 14] = token.TransactionID[ 6];
         data[offset + 15] = token.TransactionID[ 7];
         data[offset + 16] = token.TransactionID[ 8];
         data[offset + 17] = token.TransactionID[ 9];
         data[offset + 18] = token.TransactionID[10];
         data[offset + 19] = token.TransactionID[11];
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public Guid SendRequest(object contextKey, TransactionRequestWriteToken token)
      {
         // The array is stored as the payload without copying, so the token's buffer must not be
         // reused for another request.
         byte[] request = token.Request;

         // update packet size in header
         request[2] = (byte)((token.Size >> 0x08) & 0xFF);
         request[3] = (byte)((token.Size >> 0x00) & 0xFF);

         // mark as pending
         Dictionary<Guid, TransactionMemento> activeTransactions = mContexts[contextKey].mActiveTransactions;
         Guid transactionID = new Guid(token.TransactionID);
         // Dictionary.Add throws if the same token is sent twice, since the Guid repeats.
         activeTransactions.Add(transactionID, new TransactionMemento(request, 20 + token.Size) {
            Response = null,
         });

         // completion callback happens in receive cycle
         return transactionID;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void AbortRequest(object contextKey, Guid transactionID)
      {
         // remove, discard payload and response if any
         Dictionary<Guid, TransactionMemento> activeTransactions = mContexts[contextKey].mActiveTransactions;
         TransactionMemento m;
         // Only a request that SerializePacket has not yet written, with LastTransmitTime still 0,
         // is removed; once sent, the entry stays.
         if (activeTransactions.TryGetValue(transactionID, out m))
         {
            if (m.LastTransmitTime == 0)
            {
               activeTransactions.Remove(transactionID);
            }
         }
      }

      #endregion
      #region public accessors

      #region request attribute writers

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool WriteChangeRequestAttribute(ref TransactionRequestWriteToken token,
         bool changeIP, bool changePort)
      {
         byte[] data = token.Request;
         // Appends after the attributes already written: header plus Size.
         int offset = checked(token.Size + 20);
         // 0x04 asks for a change of IP and 0x02 for a change of port; both together give the
         // value bytes 00 00 00 06.
         ulong changeRequest = 0;
         if (changeIP == true)
         {
            changeRequest |= 0x00000004;
         }
         if (changePort == true)
         {
            changeRequest |= 0x00000002;
         }
         byte[] changeRequestBytes = new byte[] {
            (byte)((changeRequest >> 0x18) & 0xFF),
            (byte)((changeRequest >> 0x10) & 0xFF),
            (byte)((changeRequest >> 0x08) & 0xFF),
            (byte)((changeRequest >> 0x00) & 0xFF),
         };
         if (ProduceTLVField(data, ref offset, data.Length, AttributeType.ChangeRequest, changeRequestBytes,
            changeRequestBytes.Length) == false)
         {
            // buffer overflow
            return false;
         }
         // Size grows by the padded attribute, 8 bytes here, so a third attribute on the 36-byte
         // buffer fails the overflow check.
         token.Size = checked(offset - 20);
         return true;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool WriteResponsePortAttribute(ref TransactionRequestWriteToken token,
         int responsePort)
      {
         byte[] data = token.Request;
         int offset = checked(token.Size + 20);
         // Keeps the low 16 bits of the port, so 70000 becomes 4464. The value is the big-endian
         // port followed by the bytes 0xFF 0xFF, with length 4.
         ulong portLeast16Bits = (ulong)responsePort & 0x00000000FFFF;
         byte[] responsePortBytes = new byte[] {
            (byte)((portLeast16Bits >> 0x08) & 0xFF),
            (byte)((portLeast16Bits >> 0x00) & 0xFF),
            0xFF, 0xFF,
         };
         if (ProduceTLVField(data, ref offset, data.Length, AttributeType.ResponsePort, responsePortBytes,
            responsePortBytes.Length) == false)
         {
            // buffer overflow
            return false;
         }
         token.Size = checked(offset - 20);
         return true;
      }

      #endregion
      #region response attribute readers

      /// <summary>
      /// Scans forward from token.Offset for the first attribute of the requested type and decodes
      /// it as an IPv4 endpoint. As the token is passed by ref, Offset ends after the match or
      /// where scanning stopped. An attribute before the current Offset is therefore not found; a
      /// fresh ReadResponseBegin starts over.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool ReadAddressTypeAttribute(ref TransactionResponseReadToken token,
         out IPEndPoint endpoint,
         AttributeType addressAttribute)
      {
         byte[] data = token.Response;
         int endOffset = checked(token.Offset + token.Size - 20);
         using (TraceLogger.GetScope())
         {
            while (token.Offset != endOffset)
            {
               // Holds the attribute's header start for the decoding below, since ConsumeTLVField
               // moves token.Offset past the whole attribute.
               int offset = token.Offset;
               AttributeType attrType;
               unsafe
               {
                  fixed (byte* pData = data)
                  {
                     byte* pStart;
                     byte* pEnd;
                     if (ConsumeTLVField(pData, ref token.Offset, data.Length,
                        out attrType, out pStart, out pEnd) == false)
                     {
                        // invalid or end of stream
                        break;
                     }
                     if (attrType == addressAttribute)
                     {
                        // Family: 1 = IPv4 (Byte[5])
                        // Port: Byte[6] and Byte[7] in network endianness
                        // Address: Byte[8..11]
                        // XOR-MAPPED-ADDRESS holds both XOR'd with the magic cookie
                        uint xor = attrType == AttributeType.XorMappedAddress ? kMagicCookie : 0;
                        ushort port = (ushort)(((data[offset + 6] << 8) | data[offset + 7]) ^ (xor >> 0x10));
                        endpoint = new IPEndPoint(new IPAddress(new byte[] {
                           (byte)(data[offset +  8] ^ (xor >> 0x18)), (byte)(data[offset +  9] ^ (xor >> 0x10)),
                           (byte)(data[offset + 10] ^ (xor >> 0x08)), (byte)(data[offset + 11] ^ xor) }), port);
                        return true;
                     }
                  }
               }
            }
         }
         endpoint = new IPEndPoint(0L, 0);
         return false;
      }

      /// <summary>
      /// Same forward scan as ReadAddressTypeAttribute, for ERROR-CODE.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool ReadErrorAttribute(ref TransactionResponseReadToken token,
         out ErrorInformation errorInf)
      {
         byte[] data = token.Response;
         int endOffset = checked(token.Offset + token.Size - 20);
         using (TraceLogger.GetScope())
         {
            while (token.Offset != endOffset)
            {
               int offset = token.Offset;
               AttributeType attrType;
               unsafe
               {
                  fixed (byte* pData = data)
                  {
                     byte* pStart;
                     byte* pEnd;
                     if (ConsumeTLVField(pData, ref token.Offset, data.Length,
                        out attrType, out pStart, out pEnd) == false)
                     {
                        // invalid or end of stream
                        break;
                     }
                     if (attrType == AttributeType.ErrorCode)
                     {
                        {
                           // Class = Byte[6] & 0x07
                           // Number = Byte[7]
                           // Reason = Byte[8..]
                           uint errClass = (uint)(data[offset + 6] & 0x07);
                           // Bytes 0x04 and 0x01 give 400 + 1 = 401, Errno.Unauthorized.
                           uint errClassHundreds = ((errClass & 0x07) * 100);
                           uint errNumber = data[offset + 7];
                           // token.Offset has already moved past this attribute, so continue
                           // resumes the scan at the next one.
                           if ((errClassHundreds | errNumber) == 0)
                           {
                              // in some environments empty error codes are sent, the attribute is consumed, continue looking for our response
                              continue;
                           }
                           errorInf = new ErrorInformation() {
                              Code = (Errno)(errClassHundreds + errNumber),
                              Phrase = Encoding.ASCII.GetString(data, offset + 8, ((int)(pEnd - pStart) - 4)),
                           };
                           return true;
                        }
                     }
                  }
               }
            }
         }
         errorInf = new ErrorInformation() {
            Code = Errno.Invalid,
         };
         return false;
      }

      /// <summary>
      /// Same forward scan, for SOFTWARE; the value is decoded as ASCII using its unpadded length.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool ReadSoftwareAttribute(ref TransactionResponseReadToken token,
         out string softwareInfo)
      {
         byte[] data = token.Response;
         int endOffset = checked(token.Offset + token.Size - 20);
         using (TraceLogger.GetScope())
         {
            while (token.Offset != endOffset)
            {
               int offset = token.Offset;
               AttributeType attrType;
               unsafe
               {
                  fixed (byte* pData = data)
                  {
                     byte* pStart;
                     byte* pEnd;
                     if (ConsumeTLVField(pData, ref token.Offset, data.Length,
                        out attrType, out pStart, out pEnd) == false)
                     {
                        // invalid or end of stream
                        break;
                     }
                     if (attrType == AttributeType.Software)
                     {
                        // offset + 4 is pStart's position in the array, and pEnd - pStart is the
                        // unpadded length.
                        softwareInfo = Encoding.ASCII.GetString(data, offset + 4, (int)(pEnd - pStart));
                        return true;
                     }
                  }
               }
            }
         }
         softwareInfo = null;
         return false;
      }

      /// <summary>
      /// Advances token.Offset past one attribute of any type; on false, Offset is unchanged.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public static bool SkipAttribute(ref TransactionResponseReadToken token)
      {
         // skip it
         byte[] data = token.Response;
         unsafe
         {
            fixed (byte* pData = data)
            {
               byte* pStart;
               byte* pEnd;
               if (ConsumeTLVField(pData, ref token.Offset, data.Length,
                  out _, out pStart, out pEnd) == false)
               {
                  // invalid or end of stream
                  return false;
               }
            }
         }
         return true;
      }

      #endregion

      #endregion
      #region internal methods

      /// <summary>
      /// Returns the first unanswered request found whose send time has passed, or null when none
      /// is due or the context is gone. Dictionary enumeration order decides which one wins when
      /// several are due.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private TransactionMemento FindDueTransaction(object contextKey, long now)
      {
         // the query may have destroyed its context while the transport still holds the endpoint
         Context context;
         if (mContexts.TryGetValue(contextKey, out context) == false)
         {
            return null;
         }
         foreach (TransactionMemento m in context.mActiveTransactions.Values)
         {
            if (m.Response == null && m.NextTransmitTime <= now)
            {
               return m;
            }
         }
         return null;
      }

      /// <summary>
      /// Returns the type of the attribute at offset and moves offset past it; on malformed data it
      /// moves offset to the buffer end before throwing.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static AttributeType PeekNextAttributeType(byte[] data, ref int offset)
      {
         unsafe
         {
            fixed (byte* pData = data)
            {
               byte* pStart;
               byte* pEnd;
               if (ConsumeTLVField(pData, ref offset, data.Length,
                  out AttributeType attrType, out pStart, out pEnd) == true)
               {
                  return attrType;
               }
               else
               {
                  // parsing failed
                  offset = data.Length;
                  throw new EndOfStreamException();
               }
            }
         }
      }

      /// <summary>
      /// Decodes one attribute at bufferOffset: a 2-byte type and a 2-byte length, both big-endian,
      /// then the value padded to 4 bytes. On success the two pointers bound the unpadded value and
      /// bufferOffset moves past the padding. On failure bufferOffset is left unchanged.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static unsafe bool ConsumeTLVField(byte* pBufferStart, ref int bufferOffset, int bufferLength,
         out AttributeType attrType, out byte* pAttrValueStart, out byte* pAttrValueEnd)
      {
         // buffer length overflow
         int newBufferOffset = checked(bufferOffset + 4);
         if (newBufferOffset > bufferLength)
         {
            sTrace.Error("Malformed attr type or attr length");
            attrType = AttributeType.Unknown;
            pAttrValueStart = pAttrValueEnd = null;
            return false;
         }

         // attribute decode
         ushort encodedAttributeType = (ushort)(((pBufferStart != null ? pBufferStart[bufferOffset] : 0x00) << 0x08) | (pBufferStart != null ? pBufferStart[bufferOffset + 1] : 0x00));
         attrType = DecodeType(encodedAttributeType);

         // determine attribute length and verify we don't overflow
         ushort attributeLength = (ushort)(((pBufferStart != null ? pBufferStart[bufferOffset + 2] : 0x00) << 0x08) | (pBufferStart != null ? pBufferStart[bufferOffset + 3] : 0x00));
         // values are padded to a multiple of 4 bytes
         newBufferOffset += (attributeLength + 3) & ~3;
         // At offset 20, a length of 5 pads to 8, giving 20 + 4 + 8 = 32, with pAttrValueEnd at
         // offset 29.
         if (newBufferOffset > bufferLength)
         {
            sTrace.Error("Malformed attr type or attr length");
            pAttrValueStart = pAttrValueEnd = null;
            return false;
         }

         // extract attributed valid for this attribute type
         pAttrValueStart = pBufferStart + bufferOffset + 4;
         pAttrValueEnd = pBufferStart + bufferOffset + 4 + attributeLength;

         // consume buffer bytes attr type, attr length, attr value
         bufferOffset = newBufferOffset;
         return true;
      }

      /// <summary>
      /// Writes type and unpadded length big-endian, then the value. Padding bytes are not written
      /// and keep whatever the buffer held, which is zero in a fresh request, as the debug check
      /// expects. A 4-byte value at offset 20 moves the offset to 28.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static bool ProduceTLVField(byte[] buffer, ref int bufferOffset, int bufferLength,
         AttributeType attrType, byte[] binarizedAttribute, int binarizedAttributeLength)
      {
         // ensure buffer passed in is empty, this function should be our only write
         for (int i = bufferOffset; i < bufferLength; i++)
         {
            Debug.Assert(buffer[i] == 0);
         }

         // buffer length overflow check
         int newBufferOffset = checked(bufferOffset + (((ushort)binarizedAttributeLength + 3) & ~3) + 4);
         // On overflow nothing is written and bufferOffset stays as it was.
         if (newBufferOffset > bufferLength)
         {
            return false;
         }

         // encode values
         if (EncodeType(attrType, out ushort encodedAttributeType) == false)
         {
            Debug.Assert(false, "Attempt to use unsupported attribute type '" + attrType.ToString() + "'");
            return false;
         }
         buffer[bufferOffset +  0] = (byte)((encodedAttributeType >> 0x08) & 0xFF);
         buffer[bufferOffset +  1] = (byte)((encodedAttributeType >> 0x00) & 0xFF);
         buffer[bufferOffset +  2] = (byte)((binarizedAttributeLength >> 0x08) & 0xFF);
         buffer[bufferOffset +  3] = (byte)((binarizedAttributeLength >> 0x00) & 0xFF);
         for (int i = 0; i < binarizedAttributeLength; i++)
         {
            buffer[bufferOffset + 4 + i] = binarizedAttribute[i];
         }

         // consume buffer bytes attr type, attr length, attr value
         bufferOffset = newBufferOffset;
         return true;
      }

      /// <summary>
      /// Only four types can be written; for any other, it returns false and ProduceTLVField writes
      /// nothing, so the out value set there is never used.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static bool EncodeType(AttributeType attrType, out ushort encodedType)
      {
         switch (attrType)
         {
         case AttributeType.ErrorCode:
            encodedType = 0x0009;
            return true;
         case AttributeType.MappedAddress:
            encodedType = 0x0001;
            return true;
         case AttributeType.ChangeRequest:
            encodedType = 0x0003;
            return true;
         case AttributeType.ResponsePort:
            encodedType = 0x0027;
            return true;
         default:
            encodedType = 0xCAFE;
            return false;
         }
      }

      /// <summary>
      /// Any code not listed decodes to Unknown, and Unsupported is never returned here.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static AttributeType DecodeType(ushort encodedType)
      {
         switch (encodedType)
         {
         case 0x8023: return AttributeType.AlternateServer;
         case 0x0001: return AttributeType.MappedAddress;
         case 0x0020: return AttributeType.XorMappedAddress;
         case 0x802C: return AttributeType.OtherAddress;
         case 0x802B: return AttributeType.SourceAddress;
         case 0x0003: return AttributeType.ChangeRequest;
         case 0x0027: return AttributeType.ResponsePort;
         case 0x000A: return AttributeType.UnknownAttributeList;
         case 0x0009: return AttributeType.ErrorCode;
         case 0x8022: return AttributeType.Software;
         default: return AttributeType.Unknown;
         }
      }

      #endregion
   }

   public static class TransportProtocol
   {
      // IP protocol number of UDP
      public const byte kUnreliableUDP = 0x11;
   }
}
