namespace EnterpriseDT.Util
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Non-negative arbitrary-precision integer for the SSH key exchange and keys,
	/// held in a <see cref="System.Numerics.BigInteger"/>. Byte arrays are unsigned
	/// and big-endian.
	/// </summary>
	public class BigInteger
	{
		private System.Numerics.BigInteger value;

		private BigInteger(System.Numerics.BigInteger value)
		{
			this.value = value;
		}

		/// <summary>From unsigned big-endian bytes</summary>
		public BigInteger(byte[] data)
		{
			value = new System.Numerics.BigInteger(data, true, true);
		}

		/// <summary>From a number</summary>
		public BigInteger(long number)
		{
			value = number;
		}

		/// <summary>From digits in radix 10 or 16</summary>
		public BigInteger(string digits, int radix)
		{
			if (radix == 16)
				value = System.Numerics.BigInteger.Parse("0" + digits, NumberStyles.AllowHexSpecifier);
			else if (radix == 10)
				value = System.Numerics.BigInteger.Parse(digits, CultureInfo.InvariantCulture);
			else
				throw new ArgumentException("Unsupported radix " + radix);
		}

		/// <summary>Minimal unsigned big-endian bytes</summary>
		public byte[] getBytes()
		{
			return getBytes(false);
		}

		/// <summary>
		/// Big-endian bytes; with <paramref name="signed"/>, a leading zero byte is kept
		/// when the top bit is set, so the bytes read as a positive two's complement number.
		/// </summary>
		public byte[] getBytes(bool signed)
		{
			return value.ToByteArray(!signed, true);
		}

		/// <summary>Number of significant bits</summary>
		public int bitCount()
		{
			return (int)value.GetBitLength();
		}

		/// <summary>this^exp mod m</summary>
		public BigInteger modPow(BigInteger exp, BigInteger m)
		{
			return new BigInteger(System.Numerics.BigInteger.ModPow(value, exp.value, m.value));
		}

		/// <summary>Inverse of this modulo m</summary>
		public BigInteger modInverse(BigInteger m)
		{
			System.Numerics.BigInteger r0 = m.value, r1 = value % m.value, t0 = 0, t1 = 1;
			while (r1 != 0)
			{
				System.Numerics.BigInteger q = r0 / r1;
				System.Numerics.BigInteger r = r0 - q * r1; r0 = r1; r1 = r;
				System.Numerics.BigInteger t = t0 - q * t1; t0 = t1; t1 = t;
			}
			if (r0 != 1)
				throw new ArithmeticException("No inverse");
			return new BigInteger(t0 < 0 ? t0 + m.value : t0);
		}

		public static implicit operator BigInteger(long number) { return new BigInteger(number); }
		public static BigInteger operator +(BigInteger a, BigInteger b) { return new BigInteger(a.value + b.value); }
		public static BigInteger operator *(BigInteger a, BigInteger b) { return new BigInteger(a.value * b.value); }
		public static BigInteger operator %(BigInteger a, BigInteger b) { return new BigInteger(System.Numerics.BigInteger.Remainder(a.value, b.value)); }
		public static bool operator <(BigInteger a, BigInteger b) { return a.value < b.value; }
		public static bool operator >(BigInteger a, BigInteger b) { return a.value > b.value; }
		public static bool operator <=(BigInteger a, BigInteger b) { return a.value <= b.value; }
		public static bool operator >=(BigInteger a, BigInteger b) { return a.value >= b.value; }

		public override bool Equals(object o)
		{
			BigInteger other = o as BigInteger;
			return other != null && value == other.value;
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		public override string ToString()
		{
			return value.ToString();
		}
	}
}
