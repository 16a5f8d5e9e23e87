using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace EnterpriseDT.Mentalis.Security.Tools
{
    /// <summary>
    ///  This class defines a set of settings for the creation of a certificate.
    /// </summary>
    public class CertificateSettings
    {
        private bool referencePrivateKey;
        private DateTime startDate;
        private DateTime endDate;
        private bool signCertificate;
        private X509ExtensionCollection extensions;

        /// <summary>
        ///  Constructs a new <see cref="CertificateSettings">CertificateSettings</see> object.
        /// </summary>
        public CertificateSettings() {
            // By default the certificate is valid from the local time now (not UTC) for one year,
            // is signed by the issuer, refers to the issuer's private key and has no extensions.
            startDate = DateTime.Now;
            endDate = DateTime.Now.AddYears(1);
            signCertificate = true;
            referencePrivateKey = true;
            extensions = new X509ExtensionCollection();
        }

        /// <summary>
        ///  Gets or sets the date (and time) from which the certificate will be valid.
        /// </summary>
        public DateTime StartDate {
            get {
                return startDate;
            }
            set {
                startDate = value;
            }
        }

        /// <summary>
        ///  Gets or sets the date (and time) to which the certificate will be valid.
        /// </summary>
        public DateTime EndDate {
            get {
                return endDate;
            }
            set {
                // Nothing here checks EndDate against StartDate.
                endDate = value;
            }
        }

        /// <summary>
        ///  Indicates whether the certificate should be signed by the origin (issuer) certificate.
        /// </summary>
        /// <remarks>
        ///  This flag will be ignored if the origin certificate does not contain the required private key.
        /// </remarks>
        public bool SignCertificate {
            get {
                return signCertificate;
            }
            set {
                signCertificate = value;
            }
        }

        /// <summary>
        ///  Indicates whether the certificate should refer to the origin (issuer) private key or to another.
        /// </summary>
        /// <remarks>
        ///  This flag will be ignored if the origin certificate does not contain the required private key.
        ///  If this flag is true, the certificate will be issued for the private key of the origin certificate (the origin certificate will act as Certificate Authority).
        ///  If this flag is false, the certificate will be issued for the private key of another certificate, that of the issued certificate or the provided public key.
        ///  In both cases, the origin private key is necessary for signing the certificate.
        /// </remarks>
        public bool ReferencePrivateKey {
            get {
                return referencePrivateKey;
            }
            set {
                referencePrivateKey = value;
            }
        }

        /// <summary>
        ///  Gets the extensions to add to the certificate.
        /// </summary>
        public X509ExtensionCollection Extensions {
            // There is no setter. Callers add extensions to this same collection, which the
            // settings keep.
            get {
                return extensions;
            }
        }

        // internal
        internal uint GetFlags() {
            // Bit 1 is set when SignCertificate is false and bit 2 when ReferencePrivateKey is
            // false. The defaults give 0 and both flags false give 3.
            uint flags = 0;
            if(!SignCertificate)
                flags |= 1u;
            if(!ReferencePrivateKey)
                flags |= 2u;
            return flags;
        }
    }
}
