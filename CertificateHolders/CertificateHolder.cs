using CertificateWrappers;

namespace CertificateHolders {
    /// <summary>
    /// Holds server certificate details.
    /// </summary>
    internal class CertificateHolder {
        // Fields
        private ConnectionCallbacks certificate = null;

        /// <summary>
        /// Initializes a new instance of the CertificateHolder class.
        /// </summary>
        public CertificateHolder() : this((ConnectionCallbacks)null) { }

        /// <summary>
        /// Initializes a new instance of the CertificateHolder class.
        /// </summary>
        /// <param name="pcCertificate">Server certificate details (null if not retrieved)</param>
        public CertificateHolder(ConnectionCallbacks pcCertificate) {
            // Stored as given, null included; the parameterless constructor passes null to mean
            // details were not retrieved.
            certificate = pcCertificate;
        }

        /// <summary>
        /// Gets or sets the certificate details.
        /// </summary>
        public ConnectionCallbacks Certificate {
            get {
                return certificate;
            }
            set {
                certificate = value;
            }
        }
    }
}
