/*
 * Compares byte arrays by content so they can serve as dictionary keys; GetHashCode adds up the
 * bytes, so equal arrays always hash alike.
 */
using System;
using System.Collections.Generic;

namespace EnterpriseDT.Mentalis.Security.Ssl
{
    /// <summary>
    /// Comparer for byte arrays.
    /// </summary>
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] left, byte[] right)
        {
            // Two nulls count as equal; exactly one null does not.
            if (left == null || right == null)
            {
                return left == right;
            }
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            int sum = 0;
            // Byte order is ignored here: {1, 2} and {2, 1} both sum to 3 and collide, and Equals
            // then tells them apart.
            foreach (byte cur in key)
                sum += cur;
            return sum;
        }
    }
}
