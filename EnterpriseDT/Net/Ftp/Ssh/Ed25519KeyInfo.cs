namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// This class represents an Ed25519 Key
    /// </summary>
    internal class Ed25519KeyInfo
    {
        private byte[] privateKey;
        private byte[] publicKey;

        /// <summary>
        /// Construct an object from the specified key bytes
        /// </summary>
        /// <param name="privateKey">private key bytes</param>
        /// <param name="publicKey">public key bytes, if any</param>
        public Ed25519KeyInfo(byte[] privateKey, byte[] publicKey = null)
        {
            this.privateKey = privateKey;
            this.publicKey = publicKey;
        }

        /// <summary>
        /// Private key bytes
        /// </summary>
        public byte[] PrivateKey
        {
            get { return this.privateKey; }
        }

        /// <summary>
        /// Public key bytes
        /// </summary>
        public byte[] PublicKey
        {
            get { return this.publicKey; }
        }

        /// <summary>
        /// Generate an instance from the specified PEM byte sequence
        /// </summary>
        public static Ed25519KeyInfo GetEd25519KeyInfo(SimpleASNReader asn)
        {
            asn.AssertByte(0x30);
            int len = asn.Length();
            asn.AssertByte(0x04);
            byte[] data = asn.GetData();
            // The public key is optional: it is read only when another OCTET STRING follows the
            // private key.
            if (asn.HasMoreData() && asn.PeekByte() == 0x04)
            {
                asn.AssertByte(0x04);
                byte[] pubData = asn.GetData();
                return new Ed25519KeyInfo(data, pubData);
            }
            else
            {
                return new Ed25519KeyInfo(data, null);
            }
        }

        /// <summary>
		/// write this key in PEM format 
		/// </summary>
		public static void WriteEd25519KeyInfo(SimpleASNWriter asn, Ed25519KeyInfo keyInfo)
        {
            // The fields are gathered first, so the sequence length that GetEd25519KeyInfo reads
            // after the 0x30 tag is written ahead of them.
            SimpleASNWriter sequence = new SimpleASNWriter();
            sequence.WriteByte(0x04);
            sequence.WriteData(keyInfo.PrivateKey);

            // A null or empty public key is left out, so reading it back gives a null PublicKey.
            if (keyInfo.PublicKey != null && keyInfo.PublicKey.Length != 0)
            {
                sequence.WriteByte(0x04);
                sequence.WriteData(keyInfo.PublicKey);
            }
            asn.WriteByte(0x30);
            asn.WriteData(sequence.ToByteArray());
        }
    }
}
