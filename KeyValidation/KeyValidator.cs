/*
 * Decodes a license key, checked against an owner name, into an expiry date and a list of boolean
 * flags. parseKey and _getFlags both keep only the key's decimal digits, require an exact digit
 * count and carry a running sum that starts from a seed. DefaultSeed and AlternateSeed give two
 * independent readings of the same key. parseKey reports bad input as DateTime.MinValue, while
 * _getFlags throws NORREMEXLicenseException.
 */
using System;                   // Exception,DateTime,IFormatProvider,CultureInfo,StringBuilder,bool,int
using System.Collections;      // IList,ArrayList
using System.Text;
using EnterpriseDT.Util.License;
using DateFormatting;
namespace KeyValidation
{
    class KeyValidator
    {
        internal DateTime GetExpiryDate(String name, String key)
        {
            return parseKey(name, key, DefaultSeed);
        }

        internal DateTime GetAlternateExpiryDate(String name, String key)
        {
            return parseKey(name, key, AlternateSeed);
        }

        private DateTime parseKey(String name, String key, int seed)
        {
            
            // A name that is too short yields MinValue, which LicenseProperties treats as an
            // expired date.
            if (name.Length < KeyConstants.MinNameLength)
                return DateTime.MinValue;

            StringBuilder digits = new StringBuilder(key.Length);
            // Separators and any other non-digit characters are dropped, so only the order of the
            // digits matters.
            for (int i = 0; i < key.Length; i++)
            {
                char ch = key[i];
                if (ch >= '0' && ch <= '9')
                    digits.Append(ch);
            }
            // The key must hold exactly the date and check digits plus one digit for each group of
            // FlagBitCount flag bits.
            if (digits.Length != 
                KeyConstants.MinNameLength + KeyConstants.CheckDigitCount
                + (KeyConstants.FlagTotalBits / KeyConstants.FlagBitCount))
                return DateTime.MinValue;
            StringBuilder yymmdd = new StringBuilder();
            int msum = seed;
            // Even positions decode date digits and odd positions are checked against name
            // characters. msum adds every raw digit, so each decoded digit depends on all the
            // digits before it.
            for (int i = 0;
                 i < KeyConstants.MinNameLength + KeyConstants.CheckDigitCount;
                 i++)
            {
                char dch = (char)(digits.ToString()[i] - '0');
                if (i % 2 == 0 && i % 2 < KeyConstants.MinNameLength)
                {
                    int d = dch;
                    // Adding 10 keeps the difference non-negative; e.g. digit 3 with msum 7
                    // becomes 13, which decodes to 6.
                    while (d - msum < 0)
                            d += 10;
                    yymmdd.Append((d - msum) % 10);
                }
                else if (i % 2 < KeyConstants.CheckDigitCount)
                {
                    // A check digit must equal the paired name character's code plus msum, mod 10,
                    // or the key is rejected.
                    if (!((name[i / 2] + msum) % 10 == dch))
                        return DateTime.MinValue;
                }
                msum += dch;
            }
            try
            {
                // A decoded date ending in "99" means the key never expires.
                if(yymmdd.ToString().EndsWith("99"))
                    return DateTime.MaxValue;
                // An unparsable date raises FormatException, which becomes MinValue.
                yymmdd.Insert(4, "20");
                return DateTime.ParseExact(yymmdd.ToString(), KeyConstants.ExpiryDateFormat, null);
            }
            catch (FormatException )
            {
                return DateTime.MinValue;
            }
        }

        internal bool[] GetFlags(String name, String key)
        {
            return _getFlags(name, key, DefaultSeed);
        }

        internal bool[] GetAlternateFlags(String name, String key)
        {
            return _getFlags(name, key, AlternateSeed);
        }

        private bool[] _getFlags(String name, String key, int msum)
        {
            if (name.Length < KeyConstants.MinNameLength)
            {
                StringBuilder sb = new StringBuilder("Name must be > ").Append(KeyConstants.MinNameLength).Append(" chars");
                throw new NORREMEXLicenseException("License key is invalid");
            }
            StringBuilder digits = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                char ch = key[i];
                if (ch >= '0' && ch <= '9')
                    digits.Append(ch);
            }
            if (digits.Length != 
                KeyConstants.MinNameLength + KeyConstants.CheckDigitCount
                + (KeyConstants.FlagTotalBits / KeyConstants.FlagBitCount))
                throw new NORREMEXLicenseException("License key is invalid");
            // This replays the date and check digits into msum so flag decoding continues the same
            // running sum.
            for (int i = 0;
                 i < KeyConstants.MinNameLength + KeyConstants.CheckDigitCount;
                 i++)
                msum += digits[i] - '0';
            IList flags = new ArrayList();
            for (int i = KeyConstants.MinNameLength + KeyConstants.CheckDigitCount; i < digits.Length; i++)
            {
                char nch = (char)(digits[i] - '0');
                int digit = nch;
                while (digit - msum < 0)
                        digit += 10;
                int mod10 = (digit - msum) % 10;
                msum += nch;
                // Each decoded digit is split into FlagBitCount bits, lowest first; e.g. 5 with 3
                // bits gives true, false, true.
                for (int j = 0; j < KeyConstants.FlagBitCount; j++)
                    flags.Add((mod10 & (1 << j)) != 0);
            }
            bool[] retval = new bool[flags.Count];
            for (int i = 0; i < flags.Count; i++)
                retval[i] = (bool)flags[i];
            return retval;
        }
        internal static int AlternateSeed = 0;
        internal static int DefaultSeed = 7;
    }
}
