/*
 * Holds a major.minor protocol version as two bytes.
 */
namespace Versioning
{
    internal struct ProtocolVersion
    {
        public byte Major;
        public byte Minor;

        public ProtocolVersion(byte major, byte minor)
        {
            Major = major;
            Minor = minor;
        }

        public int ToNumber()
        {
            // Packs the version as major*10+minor, so 3.1 gives 31.
            return (int)Major * 10 + (int)Minor;
        }

        public override string ToString() => Major.ToString() + "." + Minor.ToString();
    }
}
