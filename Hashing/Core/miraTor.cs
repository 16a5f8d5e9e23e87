#define DEBUG
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 1570
#pragma warning disable 618
using System;
using System.Diagnostics;
namespace Hashing.Core
{
	/// <summary>
	/// Shared buffering, counting and output for the compressors. Subclasses supply only Compress,
	/// which reads Block(), CounterLow() and CounterHigh() and updates State() in place.
	/// </summary>
	internal abstract class DigestState
	{
		private int bufferFilled;
		private uint outputSize;
		public abstract void Compress(bool isFinal);
		private ulong[] state = new ulong[8];
		private ulong[] counter = new ulong[2];
		private byte[] buffer = new byte[128];
		public DigestState(int outputSize)
		{
			this.outputSize = (uint)outputSize;
		}
		public int DigestLength()
		{
			return (int)outputSize;
		}
		public void ApplyKey(byte[] key)
		{
			// Keys up to 128 bytes, one full block, are accepted. An empty or null key leaves the
			// block untouched.
			if (((key != null) ? key.Length : 0) > buffer.Length)
			{
				throw new System.ArgumentException(string.Format("Blake2 key size is too large. Max size is {0} bytes", (object)buffer.Length), "key");
			}
			// The state is reloaded from the table here, so this must run on a fresh instance
			// before any Absorb call.
			System.Array.Copy((System.Array)HashTables.Constants.InitialState, (System.Array)state, 8);
			// Parameter word: 0x01010000 combined with key length << 8 and output size. A 32-byte
			// key with a 64-byte digest gives 0x01012040. A null key counts as length 0.
			state[0] ^= (ulong)0x101 << 16 ^ (ulong)((key != null) ? key.Length : 0) << 8 ^ outputSize;
			if (((key != null) ? key.Length : 0) != 0)
			{
				// The key fills the front of the zero-initialised buffer, and the whole 128-byte
				// block is absorbed. The key therefore takes a complete block of its own, and
				// message data starts in the next one.
				System.Array.Copy((System.Array)key, (System.Array)buffer, key.Length);
				Absorb(buffer, 0, buffer.Length);
			}
		}
		public void Absorb(byte[] data, int offset, int count)
		{
			while (count > 0)
			{
				// A full buffer is compressed only when more data arrives, never right after
				// filling. This keeps the last block, even an exactly full one, for ComputeHash to
				// compress with the final flag set.
				if (bufferFilled == 128)
				{
					// The byte counter is advanced before the block is compressed, because
					// Compress mixes it into v[12] and v[13]. A full block adds 128.
					counter[0] += (ulong)bufferFilled;
					// Unsigned wraparound means a sum smaller than the added amount overflowed, so
					// the carry goes into the high word. Together the two words form a 128-bit
					// count.
					if (counter[0] < (ulong)bufferFilled)
					{
						counter[1]++;
					}
					Compress(false);
					bufferFilled = 0;
				}
				int chunk = System.Math.Min(count, 128 - bufferFilled);
				System.Array.Copy((System.Array)data, offset, (System.Array)buffer, bufferFilled, chunk);
				bufferFilled += chunk;
				offset += chunk;
				count -= chunk;
			}
		}
		public byte[] ComputeHash()
		{
			// Only the bytes actually in the last block are counted, so a 5-byte message finalises
			// with counter 5, not 128. An empty message finalises with counter 0 and an all-zero
			// block.
			counter[0] += (ulong)bufferFilled;
			if (counter[0] < (ulong)bufferFilled)
			{
				counter[1]++;
			}
			// The unused tail is zeroed so that leftovers from an earlier, longer block do not
			// enter the final compression.
			while (bufferFilled < 128)
			{
				buffer[bufferFilled++] = 0;
			}
			bufferFilled = 0;
			Compress(true);
			uint size = outputSize;
			byte[] array = new byte[size];
			for (int i = 0; i < size; i++)
			{
				// Output is serialised little-endian: byte i is byte (i & 7) of word i >> 3, so i
				// = 9 gives bits 8..15 of state[1]. outputSize must be at most 64, or this reads
				// past the eight state words and throws.
				array[i] = (byte)(state[i >> 3] >> 8 * (i & 7) & 0xFF);
			}
			return array;
		}
		protected ulong[] State()
		{
			return state;
		}
		protected ulong CounterLow()
		{
			return counter[0];
		}
		protected ulong CounterHigh()
		{
			return counter[1];
		}
		protected byte[] Block()
		{
			return buffer;
		}
	}
}
namespace Hashing.Unrolled
{
	internal class UnrolledCompressor : Hashing.Core.DigestState
	{
		public UnrolledCompressor(int outputSize) : base(outputSize)
		{
		}
		/// <summary>
		/// Fully unrolled form of the 12 rounds. Each group of eight lines is the same mix step as
		/// ReferenceCompressor.Mix, applied to the same column and diagonal index sets.
		/// </summary>
		public override void Compress(bool isFinal)
		{
			ulong[] array = new ulong[16];
			ulong[] array2 = new ulong[16];
			for (int i = 0; i < 8; i++)
			{
				array[i] = State()[i];
			}
			for (int num = 0; num < 8; num++)
			{
				array[num + 8] = HashTables.Constants.InitialState[num];
			}
			array[12] ^= CounterLow();
			array[13] ^= CounterHigh();
			if (isFinal)
			{
				// Inverting v[14] marks the last block, so a final block never hashes the same as
				// an identical non-final one.
				array[14] = ~array[14];
			}
			for (int num2 = 0; num2 < 16; num2++)
			{
				int num3 = 8 * num2;
				// Message words are read little-endian regardless of platform byte order. Bytes 01
				// 00 .. 00 give the word 1.
				array2[num2] = (ulong)Block()[num3] ^ ((ulong)Block()[num3 + 1] << 8) ^ ((ulong)Block()[num3 + 2] << 16) ^ ((ulong)Block()[num3 + 3] << 24) ^ ((ulong)Block()[num3 + 4] << 32) ^ ((ulong)Block()[num3 + 5] << 40) ^ ((ulong)Block()[num3 + 6] << 48) ^ ((ulong)Block()[num3 + 7] << 56);
			}
			for (int j = 0; j < 12; j++)
			{
				array[0] = array[0] + array[4] + array2[HashTables.Constants.MessagePermutation[j][0]];
				ulong num4 = array[12] ^ array[0];
				// A 64-bit rotate built from two shifts. Shifting by 32 both ways is rotate by 32,
				// and >> 63 with << 1 is rotate right by 63, which is rotate left by 1.
				array[12] = (num4 >> 32) ^ (num4 << 32);
				array[8] = array[8] + array[12];
				num4 = array[4] ^ array[8];
				array[4] = (num4 >> 24) ^ (num4 << 40);
				array[0] = array[0] + array[4] + array2[HashTables.Constants.MessagePermutation[j][1]];
				num4 = array[12] ^ array[0];
				array[12] = (num4 >> 16) ^ (num4 << 48);
				array[8] = array[8] + array[12];
				num4 = array[4] ^ array[8];
				array[4] = (num4 >> 63) ^ (num4 << 1);
				array[1] = array[1] + array[5] + array2[HashTables.Constants.MessagePermutation[j][2]];
				num4 = array[13] ^ array[1];
				array[13] = (num4 >> 32) ^ (num4 << 32);
				array[9] = array[9] + array[13];
				num4 = array[5] ^ array[9];
				array[5] = (num4 >> 24) ^ (num4 << 40);
				array[1] = array[1] + array[5] + array2[HashTables.Constants.MessagePermutation[j][3]];
				num4 = array[13] ^ array[1];
				array[13] = (num4 >> 16) ^ (num4 << 48);
				array[9] = array[9] + array[13];
				num4 = array[5] ^ array[9];
				array[5] = (num4 >> 63) ^ (num4 << 1);
				array[2] = array[2] + array[6] + array2[HashTables.Constants.MessagePermutation[j][4]];
				num4 = array[14] ^ array[2];
				array[14] = (num4 >> 32) ^ (num4 << 32);
				array[10] = array[10] + array[14];
				num4 = array[6] ^ array[10];
				array[6] = (num4 >> 24) ^ (num4 << 40);
				array[2] = array[2] + array[6] + array2[HashTables.Constants.MessagePermutation[j][5]];
				num4 = array[14] ^ array[2];
				array[14] = (num4 >> 16) ^ (num4 << 48);
				array[10] = array[10] + array[14];
				num4 = array[6] ^ array[10];
				array[6] = (num4 >> 63) ^ (num4 << 1);
				array[3] = array[3] + array[7] + array2[HashTables.Constants.MessagePermutation[j][6]];
				num4 = array[15] ^ array[3];
				array[15] = (num4 >> 32) ^ (num4 << 32);
				array[11] = array[11] + array[15];
				num4 = array[7] ^ array[11];
				array[7] = (num4 >> 24) ^ (num4 << 40);
				array[3] = array[3] + array[7] + array2[HashTables.Constants.MessagePermutation[j][7]];
				num4 = array[15] ^ array[3];
				array[15] = (num4 >> 16) ^ (num4 << 48);
				array[11] = array[11] + array[15];
				num4 = array[7] ^ array[11];
				array[7] = (num4 >> 63) ^ (num4 << 1);
				array[0] = array[0] + array[5] + array2[HashTables.Constants.MessagePermutation[j][8]];
				num4 = array[15] ^ array[0];
				array[15] = (num4 >> 32) ^ (num4 << 32);
				array[10] = array[10] + array[15];
				num4 = array[5] ^ array[10];
				array[5] = (num4 >> 24) ^ (num4 << 40);
				array[0] = array[0] + array[5] + array2[HashTables.Constants.MessagePermutation[j][9]];
				num4 = array[15] ^ array[0];
				array[15] = (num4 >> 16) ^ (num4 << 48);
				array[10] = array[10] + array[15];
				num4 = array[5] ^ array[10];
				array[5] = (num4 >> 63) ^ (num4 << 1);
				array[1] = array[1] + array[6] + array2[HashTables.Constants.MessagePermutation[j][10]];
				num4 = array[12] ^ array[1];
				array[12] = (num4 >> 32) ^ (num4 << 32);
				array[11] = array[11] + array[12];
				num4 = array[6] ^ array[11];
				array[6] = (num4 >> 24) ^ (num4 << 40);
				array[1] = array[1] + array[6] + array2[HashTables.Constants.MessagePermutation[j][11]];
				num4 = array[12] ^ array[1];
				array[12] = (num4 >> 16) ^ (num4 << 48);
				array[11] = array[11] + array[12];
				num4 = array[6] ^ array[11];
				array[6] = (num4 >> 63) ^ (num4 << 1);
				array[2] = array[2] + array[7] + array2[HashTables.Constants.MessagePermutation[j][12]];
				num4 = array[13] ^ array[2];
				array[13] = (num4 >> 32) ^ (num4 << 32);
				array[8] = array[8] + array[13];
				num4 = array[7] ^ array[8];
				array[7] = (num4 >> 24) ^ (num4 << 40);
				array[2] = array[2] + array[7] + array2[HashTables.Constants.MessagePermutation[j][13]];
				num4 = array[13] ^ array[2];
				array[13] = (num4 >> 16) ^ (num4 << 48);
				array[8] = array[8] + array[13];
				num4 = array[7] ^ array[8];
				array[7] = (num4 >> 63) ^ (num4 << 1);
				array[3] = array[3] + array[4] + array2[HashTables.Constants.MessagePermutation[j][14]];
				num4 = array[14] ^ array[3];
				array[14] = (num4 >> 32) ^ (num4 << 32);
				array[9] = array[9] + array[14];
				num4 = array[4] ^ array[9];
				array[4] = (num4 >> 24) ^ (num4 << 40);
				array[3] = array[3] + array[4] + array2[HashTables.Constants.MessagePermutation[j][15]];
				num4 = array[14] ^ array[3];
				array[14] = (num4 >> 16) ^ (num4 << 48);
				array[9] = array[9] + array[14];
				num4 = array[4] ^ array[9];
				array[4] = (num4 >> 63) ^ (num4 << 1);
			}
			for (int k = 0; k < 8; k++)
			{
				// Feed-forward: both halves of the working vector are folded into the chaining
				// state. Without it the compression would be invertible.
				State()[k] ^= array[k] ^ array[k + 8];
			}
		}
	}
}
namespace Hashing.Unsafe
{
	internal class UnsafeCompressor : Hashing.Core.DigestState
	{
		public UnsafeCompressor(int outputSize) : base(outputSize)
		{
		}
		unsafe public override void Compress(bool isFinal)
		{
			ulong* ptr = stackalloc ulong[16];
			ulong* message = stackalloc ulong[16];
			// The state array is pinned only for the copy. Later writes go through State(), so no
			// pointer outlives the fixed block.
			fixed (ulong* ptr2 = &State()[0])
			{
				for (int i = 0; i < 8; i++)
				{
					ptr[i] = ptr2[i];
				}
			}
			for (int j = 0; j < 8; j++)
			{
				ptr[j + 8] = HashTables.Constants.InitialState[j];
			}
			ptr[12] ^= CounterLow();
			ptr[13] ^= CounterHigh();
			if (isFinal)
			{
				ptr[14] = ~ptr[14];
			}
			fixed (byte* ptr6 = &Block()[0])
			{
				// The block is reinterpreted as 16 native-order words. On little-endian hosts this
				// already matches the byte-wise assembly used by the other compressors.
				ulong* words = (ulong*)ptr6;
				for (int k = 0; k < 16; k++)
				{
					message[k] = words[k];
				}
				if (!BitConverter.IsLittleEndian)
				{
					for (int num3 = 0; num3 < 16; num3++)
					{
						// On big-endian hosts each word is byte-reversed, so message words stay
						// little-endian and digests match across platforms.
						message[num3] = (message[num3] >> 56) ^ ((message[num3] >> 40) & 0xFF00UL) ^ ((message[num3] >> 24) & 0xFF0000UL) ^ ((message[num3] >> 8) & 0xFF000000UL) ^ ((message[num3] << 8) & 0xFF00000000UL) ^ ((message[num3] << 24) & 0xFF0000000000UL) ^ ((message[num3] << 40) & 0xFF000000000000UL) ^ ((message[num3] << 56) & 0xFF00000000000000UL);
					}
				}
			}
			for (int l = 0; l < 12; l++)
			{
				ulong* ptr7 = stackalloc ulong[4];
				*ptr7 = message[HashTables.Constants.MessagePermutation[l][0]];
				ptr7[1] = message[HashTables.Constants.MessagePermutation[l][2]];
				ptr7[2] = message[HashTables.Constants.MessagePermutation[l][4]];
				ptr7[3] = message[HashTables.Constants.MessagePermutation[l][6]];
				ulong* ptr8 = ptr + 4;
				for (int n = 0; n < 4; n++)
				{
					ptr[n] += ptr8[n];
				}
				for (int n = 0; n < 4; n++)
				{
					ptr[n] += ptr7[n];
				}
				ulong num4 = ptr[12] ^ *ptr;
				ptr[12] = (num4 >> 32) ^ (num4 << 32);
				ptr[8] = ptr[8] + ptr[12];
				num4 = ptr[4] ^ ptr[8];
				ptr[4] = (num4 >> 24) ^ (num4 << 40);
				*ptr = *ptr + ptr[4] + message[HashTables.Constants.MessagePermutation[l][1]];
				num4 = ptr[12] ^ *ptr;
				ptr[12] = (num4 >> 16) ^ (num4 << 48);
				ptr[8] = ptr[8] + ptr[12];
				num4 = ptr[4] ^ ptr[8];
				ptr[4] = (num4 >> 63) ^ (num4 << 1);
				num4 = ptr[13] ^ ptr[1];
				ptr[13] = (num4 >> 32) ^ (num4 << 32);
				ptr[9] = ptr[9] + ptr[13];
				num4 = ptr[5] ^ ptr[9];
				ptr[5] = (num4 >> 24) ^ (num4 << 40);
				ptr[1] = ptr[1] + ptr[5] + message[HashTables.Constants.MessagePermutation[l][3]];
				num4 = ptr[13] ^ ptr[1];
				ptr[13] = (num4 >> 16) ^ (num4 << 48);
				ptr[9] = ptr[9] + ptr[13];
				num4 = ptr[5] ^ ptr[9];
				ptr[5] = (num4 >> 63) ^ (num4 << 1);
				num4 = ptr[14] ^ ptr[2];
				ptr[14] = (num4 >> 32) ^ (num4 << 32);
				ptr[10] = ptr[10] + ptr[14];
				num4 = ptr[6] ^ ptr[10];
				ptr[6] = (num4 >> 24) ^ (num4 << 40);
				ptr[2] = ptr[2] + ptr[6] + message[HashTables.Constants.MessagePermutation[l][5]];
				num4 = ptr[14] ^ ptr[2];
				ptr[14] = (num4 >> 16) ^ (num4 << 48);
				ptr[10] = ptr[10] + ptr[14];
				num4 = ptr[6] ^ ptr[10];
				ptr[6] = (num4 >> 63) ^ (num4 << 1);
				num4 = ptr[15] ^ ptr[3];
				ptr[15] = (num4 >> 32) ^ (num4 << 32);
				ptr[11] = ptr[11] + ptr[15];
				num4 = ptr[7] ^ ptr[11];
				ptr[7] = (num4 >> 24) ^ (num4 << 40);
				ptr[3] = ptr[3] + ptr[7] + message[HashTables.Constants.MessagePermutation[l][7]];
				num4 = ptr[15] ^ ptr[3];
				ptr[15] = (num4 >> 16) ^ (num4 << 48);
				ptr[11] = ptr[11] + ptr[15];
				num4 = ptr[7] ^ ptr[11];
				ptr[7] = (num4 >> 63) ^ (num4 << 1);
				*ptr7 = message[HashTables.Constants.MessagePermutation[l][8]];
				ptr7[1] = message[HashTables.Constants.MessagePermutation[l][10]];
				ptr7[2] = message[HashTables.Constants.MessagePermutation[l][12]];
				ptr8 = ptr + 5;
				for (int n = 0; n < 3; n++)
				{
					ptr[n] += ptr8[n];
				}
				for (int n = 0; n < 3; n++)
				{
					ptr[n] += ptr7[n];
				}
				ulong num5 = ptr[15] ^ *ptr;
				ptr[15] = (num5 >> 32) ^ (num5 << 32);
				ptr[10] = ptr[10] + ptr[15];
				num5 = ptr[5] ^ ptr[10];
				ptr[5] = (num5 >> 24) ^ (num5 << 40);
				*ptr = *ptr + ptr[5] + message[HashTables.Constants.MessagePermutation[l][9]];
				num5 = ptr[15] ^ *ptr;
				ptr[15] = (num5 >> 16) ^ (num5 << 48);
				ptr[10] = ptr[10] + ptr[15];
				num5 = ptr[5] ^ ptr[10];
				ptr[5] = (num5 >> 63) ^ (num5 << 1);
				num5 = ptr[12] ^ ptr[1];
				ptr[12] = (num5 >> 32) ^ (num5 << 32);
				ptr[11] = ptr[11] + ptr[12];
				num5 = ptr[6] ^ ptr[11];
				ptr[6] = (num5 >> 24) ^ (num5 << 40);
				ptr[1] = ptr[1] + ptr[6] + message[HashTables.Constants.MessagePermutation[l][11]];
				num5 = ptr[12] ^ ptr[1];
				ptr[12] = (num5 >> 16) ^ (num5 << 48);
				ptr[11] = ptr[11] + ptr[12];
				num5 = ptr[6] ^ ptr[11];
				ptr[6] = (num5 >> 63) ^ (num5 << 1);
				num5 = ptr[13] ^ ptr[2];
				ptr[13] = (num5 >> 32) ^ (num5 << 32);
				ptr[8] = ptr[8] + ptr[13];
				num5 = ptr[7] ^ ptr[8];
				ptr[7] = (num5 >> 24) ^ (num5 << 40);
				ptr[2] = ptr[2] + ptr[7] + message[HashTables.Constants.MessagePermutation[l][13]];
				num5 = ptr[13] ^ ptr[2];
				ptr[13] = (num5 >> 16) ^ (num5 << 48);
				ptr[8] = ptr[8] + ptr[13];
				num5 = ptr[7] ^ ptr[8];
				ptr[7] = (num5 >> 63) ^ (num5 << 1);
				ptr[3] = ptr[3] + ptr[4] + message[HashTables.Constants.MessagePermutation[l][14]];
				num5 = ptr[14] ^ ptr[3];
				ptr[14] = (num5 >> 32) ^ (num5 << 32);
				ptr[9] = ptr[9] + ptr[14];
				num5 = ptr[4] ^ ptr[9];
				ptr[4] = (num5 >> 24) ^ (num5 << 40);
				ptr[3] = ptr[3] + ptr[4] + message[HashTables.Constants.MessagePermutation[l][15]];
				num5 = ptr[14] ^ ptr[3];
				ptr[14] = (num5 >> 16) ^ (num5 << 48);
				ptr[9] = ptr[9] + ptr[14];
				num5 = ptr[4] ^ ptr[9];
				ptr[4] = (num5 >> 63) ^ (num5 << 1);
			}
			for (int m = 0; m < 8; m++)
			{
				State()[m] ^= ptr[m] ^ ptr[m + 8];
			}
		}
	}
}
namespace Hashing.Reference
{
	internal class ReferenceCompressor : Hashing.Core.DigestState
	{
		public ReferenceCompressor(int outputSize) : base(outputSize)
		{
		}
		public override void Compress(bool isFinal)
		{
			// The assertions are active because DEBUG is defined at the top of this file. They
			// document the fixed 128-byte block and 8-word state.
			Debug.Assert(Block().Length == 128);
			Debug.Assert(State().Length == 8);
			ulong[] array = new ulong[16];
			ulong[] array2 = new ulong[16];
			for (int i = 0; i < 8; i++)
			{
				array[i] = State()[i];
			}
			for (int num = 0; num < 8; num++)
			{
				array[num + 8] = HashTables.Constants.InitialState[num];
			}
			array[12] ^= CounterLow();
			array[13] ^= CounterHigh();
			if (isFinal)
			{
				array[14] = ~array[14];
			}
			for (int num2 = 0; num2 < 16; num2++)
			{
				int num3 = 8 * num2;
				array2[num2] = (ulong)Block()[num3] ^ ((ulong)Block()[num3 + 1] << 8) ^ ((ulong)Block()[num3 + 2] << 16) ^ ((ulong)Block()[num3 + 3] << 24) ^ ((ulong)Block()[num3 + 4] << 32) ^ ((ulong)Block()[num3 + 5] << 40) ^ ((ulong)Block()[num3 + 6] << 48) ^ ((ulong)Block()[num3 + 7] << 56);
			}
			for (int j = 0; j < 12; j++)
			{
				Round(array, array2, j);
			}
			for (int k = 0; k < 8; k++)
			{
				State()[k] ^= array[k] ^ array[k + 8];
			}
		}
		/// <summary>
		/// bits must lie in 1..63. For 0, the left shift count 64 is masked to 0 by C#, and value ^
		/// value yields 0 rather than value.
		/// </summary>
		private static ulong RotateRight(ulong value, int bits)
		{
			return (value >> bits) ^ (value << 64 - bits);
		}
		/// <summary>
		/// One mix step on four working words, taking two message words. The rotation amounts 32,
		/// 24, 16 and 63 are fixed and must match the unrolled variants.
		/// </summary>
		private static void Mix(ulong[] v, int a, int b, int c, int d, ulong x, ulong y)
		{
			v[a] = v[a] + v[b] + x;
			v[d] = RotateRight(v[d] ^ v[a], 32);
			v[c] = v[c] + v[d];
			v[b] = RotateRight(v[b] ^ v[c], 24);
			v[a] = v[a] + v[b] + y;
			v[d] = RotateRight(v[d] ^ v[a], 16);
			v[c] = v[c] + v[d];
			v[b] = RotateRight(v[b] ^ v[c], 63);
		}
		/// <summary>
		/// The first four mixes work on columns (0,4,8,12)..., and the last four on diagonals
		/// (0,5,10,15).... Row `round` of the permutation table picks which message words feed each
		/// mix.
		/// </summary>
		private static void Round(ulong[] v, ulong[] m, int round)
		{
			Mix(v, 0, 4, 8, 12, m[HashTables.Constants.MessagePermutation[round][0]], m[HashTables.Constants.MessagePermutation[round][1]]);
			Mix(v, 1, 5, 9, 13, m[HashTables.Constants.MessagePermutation[round][2]], m[HashTables.Constants.MessagePermutation[round][3]]);
			Mix(v, 2, 6, 10, 14, m[HashTables.Constants.MessagePermutation[round][4]], m[HashTables.Constants.MessagePermutation[round][5]]);
			Mix(v, 3, 7, 11, 15, m[HashTables.Constants.MessagePermutation[round][6]], m[HashTables.Constants.MessagePermutation[round][7]]);
			Mix(v, 0, 5, 10, 15, m[HashTables.Constants.MessagePermutation[round][8]], m[HashTables.Constants.MessagePermutation[round][9]]);
			Mix(v, 1, 6, 11, 12, m[HashTables.Constants.MessagePermutation[round][10]], m[HashTables.Constants.MessagePermutation[round][11]]);
			Mix(v, 2, 7, 8, 13, m[HashTables.Constants.MessagePermutation[round][12]], m[HashTables.Constants.MessagePermutation[round][13]]);
			Mix(v, 3, 4, 9, 14, m[HashTables.Constants.MessagePermutation[round][14]], m[HashTables.Constants.MessagePermutation[round][15]]);
		}
	}
}
namespace Hashing.Small
{
	internal static class Compressor
	{
		/// <summary>
		/// Standalone form that takes the block, state and counter explicitly instead of reading
		/// them from a DigestState. state is updated in place. block must be 128 bytes, state 8
		/// words and counter 2 words.
		/// </summary>
		unsafe public static void CompressBlock(byte[] block, ulong[] state, ulong[] counter, bool isFinal)
		{
			Debug.Assert(block.Length == 128);
			Debug.Assert(state.Length == 8);
			Debug.Assert(counter.Length == 2);
			ulong* ptr = stackalloc ulong[16];
			ulong* ptr2 = stackalloc ulong[16];
			for (int i = 0; i < 8; i++)
			{
				ptr[i] = state[i];
			}
			for (int num = 0; num < 8; num++)
			{
				ptr[num + 8] = HashTables.Constants.InitialState[num];
			}
			ptr[12] ^= counter[0];
			ptr[13] ^= counter[1];
			if (isFinal)
			{
				ptr[14] = ~ptr[14];
			}
			for (int num4 = 0; num4 < 16; num4++)
			{
				int num5 = 8 * num4;
				ptr2[num4] = (ulong)block[num5] ^ ((ulong)block[num5 + 1] << 8) ^ ((ulong)block[num5 + 2] << 16) ^ ((ulong)block[num5 + 3] << 24) ^ ((ulong)block[num5 + 4] << 32) ^ ((ulong)block[num5 + 5] << 40) ^ ((ulong)block[num5 + 6] << 48) ^ ((ulong)block[num5 + 7] << 56);
			}
			for (int j = 0; j < 12; j++)
			{
				Mix(ptr, 0, 4, 8, 12, ptr2[HashTables.Constants.MessagePermutation[j][0]], ptr2[HashTables.Constants.MessagePermutation[j][1]]);
				Mix(ptr, 1, 5, 9, 13, ptr2[HashTables.Constants.MessagePermutation[j][2]], ptr2[HashTables.Constants.MessagePermutation[j][3]]);
				Mix(ptr, 2, 6, 10, 14, ptr2[HashTables.Constants.MessagePermutation[j][4]], ptr2[HashTables.Constants.MessagePermutation[j][5]]);
				Mix(ptr, 3, 7, 11, 15, ptr2[HashTables.Constants.MessagePermutation[j][6]], ptr2[HashTables.Constants.MessagePermutation[j][7]]);
				Mix(ptr, 0, 5, 10, 15, ptr2[HashTables.Constants.MessagePermutation[j][8]], ptr2[HashTables.Constants.MessagePermutation[j][9]]);
				Mix(ptr, 1, 6, 11, 12, ptr2[HashTables.Constants.MessagePermutation[j][10]], ptr2[HashTables.Constants.MessagePermutation[j][11]]);
				Mix(ptr, 2, 7, 8, 13, ptr2[HashTables.Constants.MessagePermutation[j][12]], ptr2[HashTables.Constants.MessagePermutation[j][13]]);
				Mix(ptr, 3, 4, 9, 14, ptr2[HashTables.Constants.MessagePermutation[j][14]], ptr2[HashTables.Constants.MessagePermutation[j][15]]);
			}
			for (int k = 0; k < 8; k++)
			{
				state[k] ^= ptr[k] ^ ptr[k + 8];
			}
		}
		unsafe private static void Mix(ulong* v, int a, int b, int c, int d, ulong x, ulong y)
		{
			v[a] = v[a] + v[b] + x;
			v[d] = (v[d] ^ v[a]) >> 32 ^ (v[d] ^ v[a]) << 32;
			v[c] = v[c] + v[d];
			v[b] = (v[b] ^ v[c]) >> 24 ^ (v[b] ^ v[c]) << 40;
			v[a] = v[a] + v[b] + y;
			v[d] = (v[d] ^ v[a]) >> 16 ^ (v[d] ^ v[a]) << 48;
			v[c] = v[c] + v[d];
			v[b] = (v[b] ^ v[c]) >> 63 ^ (v[b] ^ v[c]) << 1;
		}
	}
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 1570
#pragma warning restore 618
