/*
 * Holds a name paired with a byte array. The struct keeps both references exactly as passed in, so
 * GetData hands back the same array and callers share its contents.
 */
namespace KeyEntryModels
{
    /// <summary>
    /// Named block of key data
    /// </summary>
    internal struct KeyEntry
    {
        private readonly string name;
        private readonly byte[] data;

        public KeyEntry( string name, byte[] data )
        {
            this.name = name;
            this.data = data;
        }

        public string GetName()
        {
            return name;
        }

        public byte[] GetData()
        {
            return data;
        }
    }
}
