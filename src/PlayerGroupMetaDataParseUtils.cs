#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public static class PlayerGroupMetaDataParseUtils
	{
		public static TEnum ParseEnumFromString<TEnum>(string data, TEnum defaultValue) where TEnum : struct, System.IConvertible, System.IFormattable, System.IComparable
		{
			TEnum result;
			if (!System.Enum.TryParse(data, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public static int ParseIntFromString(string data, int defaultValue)
		{
			int result;
			if (!int.TryParse(data, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public static ulong ParseUInt64FromString(string data, ulong defaultValue)
		{
			ulong result;
			if (!ulong.TryParse(data, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public static bool ParseBoolFromString(string data, bool defaultValue)
		{
			bool result;
			if (!bool.TryParse(data, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public static string ConvertDataStructToString<T>(T value)
		{
			return BinaryUtils.StructBytesToBase64String(value);
		}

		public static T ParseDataStructFromString<T>(string data, T defaultValue)
		{
			T result;
			if (string.IsNullOrEmpty(data))
			{
				return defaultValue;
			}
			BinaryUtils.Base64StringToStructBytes<T>(data, out result);
			return result;
		}

	}
}

#endif
