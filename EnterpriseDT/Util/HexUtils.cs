using System;
using System.Text;

namespace EnterpriseDT.Util
{
	/// <summary>
	/// Hexadecimal text of byte arrays and back
	/// </summary>
	public class HexUtils
	{
		/// <summary>
		/// Lower-case hex digits, two per byte; null gives ""
		/// </summary>
		public static string ToHex(byte[] data)
		{
			if (data == null)
				return "";
			StringBuilder sb = new StringBuilder(data.Length * 2);
			foreach (byte b in data)
				sb.Append(b.ToString("x2"));
			return sb.ToString();
		}

		/// <summary>
		/// Bytes of hex text (either case)
		/// </summary>
		public static byte[] FromHex(string hex)
		{
			return Convert.FromHexString(hex.Trim());
		}
	}

	/// <summary>
	/// Base64 of ASCII bytes and back
	/// </summary>
	public class Base64
	{
		public static byte[] Encode(byte[] data)
		{
			return Encoding.ASCII.GetBytes(Convert.ToBase64String(data));
		}

		/// <summary>
		/// White space in the text is skipped
		/// </summary>
		public static byte[] Decode(byte[] text)
		{
			return Convert.FromBase64String(Encoding.ASCII.GetString(text));
		}
	}
}
