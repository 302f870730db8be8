/*
 * Turns a struct into Base64 text of its marshalled bytes and back again. Each direction goes
 * through a buffer from Marshal.AllocHGlobal that is sized to Marshal.SizeOf<T>() and freed in a
 * finally block, even when marshalling throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Carbon.Core.IO.Streams
{
    /// <summary>
    /// Converts a struct to and from the Base64 text of its marshalled bytes.
    /// </summary>
    public static class BinaryUtils
    {
        public static string StructBytesToBase64String<T>(T value)
        {
            byte[] bytes = new byte[Marshal.SizeOf<T>()];
            IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                // Passing false tells the marshaller not to free old contents of the buffer, which
                // is fresh and holds none.
                Marshal.StructureToPtr(value, buffer, false);
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return Convert.ToBase64String(bytes);
        }

        public static void Base64StringToStructBytes<T>(string data, out T result)
        {
            byte[] bytes = Convert.FromBase64String(data);
            int size = Marshal.SizeOf<T>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Decoded input longer than the struct is cut to its size; shorter input leaves
                // the rest of the buffer as AllocHGlobal left it.
                Marshal.Copy(bytes, 0, buffer, Math.Min(bytes.Length, size));
                result = Marshal.PtrToStructure<T>(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
