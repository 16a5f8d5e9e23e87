/*
 * Validates a wrapped certificate during an SSL handshake and turns the outcome into accept or
 * reject. The constructor builds and keeps one X509Chain for the wrapped certificate, and
 * GetChainCertificates later turns its elements back into wrappers. Each status check instead
 * builds a fresh chain through CheckCertificate, applies the server-name match when asked, and
 * maps the first chain status to a CertificateStatus. ValidateServerCertificate picks a path from
 * the connection's credential-verification mode, sets a shared enabled flag, and throws
 * SslHandshakeException when that flag ends up false. ReleaseChain disposes the kept chain.
 */
using EnterpriseDT.Mentalis.Security.Certificates;
using EnterpriseDT.Mentalis.Security.Ssl;
using EnterpriseDT.Mentalis.Security.Ssl.Shared;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CertificateValidation
{
    internal class CertificateVerifier
    {
        /// <summary>
        /// Chain built once in the constructor from the wrapped certificate; its elements back
        /// GetChainCertificates, and it stays alive until ReleaseChain disposes it.
        /// </summary>
        X509Chain chain;
        /// <summary>
        /// The certificate being verified; every status check reads its raw bytes, not those of the
        /// certificate passed to ValidateServerCertificate.
        /// </summary>
        CertificateWrappers.ConnectionCallbacks certificate;
        /// <summary>
        /// A null policy falls back to online revocation checking of every chain element except the
        /// root, with no verification flags relaxed.
        /// </summary>
        public CertificateVerifier(CertificateWrappers.ConnectionCallbacks cert, X509ChainPolicy policy = null)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");

            certificate = cert;

            chain = new X509Chain
            {
                ChainPolicy = policy ?? new X509ChainPolicy
                {
                    RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online,
                    RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.ExcludeRoot,
                    VerificationFlags = X509VerificationFlags.NoFlag
                }
            };

            // The Build result is not kept: the chain is built only so its elements are available,
            // and pass or fail is decided later by CheckCertificate on a separate chain.
            chain.Build(certificate.GetX509Certificate());
        }

        /// <summary>
        /// Wraps each chain element in a new wrapper, keeping the chain's order, which for
        /// X509Chain runs from the end-entity certificate toward the root; an empty chain yields an
        /// empty array.
        /// </summary>
        public CertificateWrappers.ConnectionCallbacks[] GetChainCertificates()
        {
            List<CertificateWrappers.ConnectionCallbacks> certificates = new List<CertificateWrappers.ConnectionCallbacks>();

            foreach (X509ChainElement element in chain.ChainElements)
                certificates.Add(new CertificateWrappers.ConnectionCallbacks(
                    new X509Certificate2(element.Certificate), false));

            return certificates.ToArray();
        }

        /// <summary>
        /// Returning normally means the certificate was accepted; rejection throws
        /// SslHandshakeException with a CertificateUnknown alert. The checks run against this
        /// verifier's own certificate, while remoteCertificate is only handed to the manual
        /// delegate.
        /// </summary>
        internal void ValidateServerCertificate(CertificateWrappers.ConnectionCallbacks remoteCertificate,
                                 SecureSocket socket,
                                 SslConfiguration.ConnectionInfo info, bool clientAuth)
        {
            // Shared accept flag: the manual delegate sets it, the automatic branches set it
            // directly, and only its final value decides whether the handshake continues.
            FlagUtilities.EnabledFlag result = new FlagUtilities.EnabledFlag();
            string errorMessage = null;

            // When a client certificate list is configured, an unknown root authority is
            // tolerated; in the automatic modes acceptance then also requires the configured
            // certificate to appear among the chain elements.
            X509VerificationFlags flags =
                                     info.GetClientCertificates() == null ?
                                     X509VerificationFlags.NoFlag : X509VerificationFlags.AllowUnknownCertificateAuthority;

            switch (info.GetCredentialVerification())
            {
                // Manual mode computes a status but leaves the decision to the configured
                // delegate, which receives the socket, the remote certificate, this verifier, the
                // flag and the status.
                case CredentialVerification.Manual:
                    try
                    {
                        CertificateStatus status =
                            CheckCertificate(info.GetServerName(), clientAuth ? AuthType.Client : AuthType.Server, flags);

                        info.GetClientCertificateList()(socket, remoteCertificate, this, result, status);
                    }
                    catch (Exception ex)
                    {
                        // CheckCertificate turns its own failures into OtherError, so this catch
                        // mainly traps exceptions from the configuration calls or the delegate,
                        // rejecting the certificate and recording the exception type and text.
                        result.SetEnabled(false);
                        errorMessage = "The code inside the CertVerifyEventHandler delegate threw an exception: (" +
                                ex.GetType().FullName + ") " + ex.Message;
                    }
                    break;
                // Auto mode accepts only a ValidCertificate status, which for server checks with a
                // non-blank name already includes the host-name match.
                case CredentialVerification.Auto:
                    CertificateStatus autoStatus = CheckCertificate(info.GetServerName(), clientAuth ? AuthType.Client : AuthType.Server, flags);
                    if (autoStatus == CertificateStatus.ValidCertificate)
                    {
                        // With no configured client certificates a valid chain is enough;
                        // otherwise one chain element must equal the configured value by serial
                        // number and issuer.
                        if (info.GetClientCertificates() == null)
                            result.SetEnabled(true);
                        else
                            result.SetEnabled(ChainContainsCertificate(GetChainCertificates(), info.GetClientCertificates()));
                    }
                    else
                    {
                        // Name mismatches get a message that sets the subject of the last chain
                        // element beside the configured server name; every other status uses its
                        // stock text.
                        if (autoStatus != CertificateStatus.NoCNMatch)
                            errorMessage = autoStatus.ToString() + " - " + StatusMessages.GetStatusMessage(autoStatus);
                        else
                        {
                            CertificateWrappers.ConnectionCallbacks[] chainCertificates = GetChainCertificates();
                            // An empty element list falls back to the stock NoCNMatch text instead
                            // of indexing into the array.
                            if (chainCertificates.Length > 0)
                                errorMessage = string.Format("{0} - The certificate's Common Name ({1}) does not match the configured value ({2}).", autoStatus, chainCertificates[chainCertificates.Length - 1].GetSubject(), info.GetServerName());
                            else
                                errorMessage = autoStatus.ToString() + " - " + StatusMessages.GetStatusMessage(autoStatus);
                        }
                        result.SetEnabled(false);
                    }
                    break;
                // Skips name checking: a null server name stops CheckCertificate from adding the
                // server-usage policy and the host match, and IgnoreInvalidName relaxes name
                // errors reported by the chain itself.
                case CredentialVerification.AutoWithoutCName:
                    CertificateStatus noNameStatus = CheckCertificate(null, clientAuth ? AuthType.Client : AuthType.Server, flags | X509VerificationFlags.IgnoreInvalidName);
                    if (noNameStatus == CertificateStatus.ValidCertificate)
                    {
                        if (info.GetClientCertificates() == null)
                            result.SetEnabled(true);
                        else
                            result.SetEnabled(ChainContainsCertificate(GetChainCertificates(), info.GetClientCertificates()));
                    }
                    else
                    {
                        errorMessage = noNameStatus.ToString() + " - " + StatusMessages.GetStatusMessage(noNameStatus);
                        result.SetEnabled(false);
                    }
                    break;
                // None and any unrecognised mode accept the certificate without running a check.
                case CredentialVerification.None:
                default:
                    result.SetEnabled(true);
                    break;
            }

            // Example: Auto mode with an expired certificate throws with the message "The
            // certificate could not be verified: Expired - A required certificate is not within
            // its validity period."
            if (!result.IsEnabled())
            {
                string message = "The certificate could not be verified";
                if (errorMessage != null) message += ": " + errorMessage;
                
                throw new SslHandshakeException(AlertDescription.CertificateUnknown, message, this);
            }
        }

        /// <summary>
        /// Linear search using ConnectionCallbacks.Equals, so a match needs identical serial-number
        /// and issuer strings; an empty array returns false.
        /// </summary>
        static bool ChainContainsCertificate(CertificateWrappers.ConnectionCallbacks[] chainCertificates, CertificateWrappers.ConnectionCallbacks expected)
        {
            for (int i = 0; i < chainCertificates.Length; i++)
            {
                if (chainCertificates[i].Equals(expected))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Public status query with no relaxed verification flags, sharing the logic used by the
        /// handshake checks.
        /// </summary>
        public virtual CertificateStatus GetCertificateStatus(string serverName, AuthType authType)
        {
            return CheckCertificate(serverName, authType, X509VerificationFlags.NoFlag);
        }

        /// <summary>
        /// Builds a new chain on every call, so each result reflects the current time and
        /// revocation data rather than the chain kept from the constructor. Any exception thrown
        /// while parsing or building becomes OtherError.
        /// </summary>
        CertificateStatus CheckCertificate(string serverName, AuthType authType,
                                            X509VerificationFlags verificationFlags)
        {
            try
            {
                using (X509Chain verificationChain = new X509Chain())
                {
                    verificationChain.ChainPolicy = new X509ChainPolicy
                    {
                        RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online,
                        RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.ExcludeRoot,
                        VerificationFlags = verificationFlags,
                        VerificationTime = DateTime.Now
                    };

                    // Server checks with a non-blank name also require the chain to be valid for
                    // TLS server authentication; blank or whitespace names skip both this policy
                    // and the later host match.
                    if (authType == AuthType.Server && !string.IsNullOrWhiteSpace(serverName))
                    {
                        verificationChain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
                    }
                    
                    // Rebuilt from the raw DER bytes, so the instance being checked holds only the
                    // public certificate.
                    X509Certificate2 cert = new X509Certificate2(certificate.GetRawData());

                    bool valid = verificationChain.Build(cert);
                    if (valid)
                    {
                        // Name matching runs only after the chain passes, so a certificate that
                        // both fails the chain and mismatches the name reports the chain error.
                        if (authType == AuthType.Server && !string.IsNullOrWhiteSpace(serverName) &&
                            !MatchesServerName(cert, serverName))
                            return CertificateStatus.NoCNMatch;
                        return CertificateStatus.ValidCertificate;
                    }

                    // Only the first status entry is mapped, and any later problems are ignored.
                    // If ChainStatus were empty, the index would throw and the catch would return
                    // OtherError.
                    X509ChainStatusFlags statusFlags = verificationChain.ChainStatus[0].Status;
                    return MapChainStatus(statusFlags);
                }
            }
            catch (Exception) { return CertificateStatus.OtherError; }
        }

        /// <summary>
        /// Matches the host against the certificate's subject alternative names, falling back to
        /// the subject's common name only when no DNS or IP alternative name was found. Surrounding
        /// spaces and trailing dots are removed from both sides before comparing.
        /// </summary>
        static bool MatchesServerName(X509Certificate2 cert, string serverName)
        {
            string host = serverName.Trim().TrimEnd('.');
            System.Net.IPAddress hostAddress;
            bool isAddress = System.Net.IPAddress.TryParse(host, out hostAddress);
            List<string> dnsNames = new List<string>();
            bool hasSan = false;
            // The extension value is a DER SEQUENCE of GeneralName entries; each entry header is
            // read with ReadDerHeader and the entry is skipped by its length.
            X509Extension san = cert.Extensions["2.5.29.17"];
            if (san != null)
            {
                byte[] raw = san.RawData;
                int pos = 0;
                byte tag;
                int length;
                if (ReadDerHeader(raw, ref pos, raw.Length, out tag, out length) && tag == 0x30)
                {
                    int end = pos + length;
                    while (pos < end && ReadDerHeader(raw, ref pos, end, out tag, out length))
                    {
                        // Context tag 2 (0x82) is a DNS name, stored as ASCII for the text
                        // comparison below.
                        if (tag == 0x82)
                        {
                            hasSan = true;
                            dnsNames.Add(System.Text.Encoding.ASCII.GetString(raw, pos, length));
                        }
                        else if (tag == 0x87)
                        {
                            // Context tag 7 (0x87) is an IP address of 4 bytes (IPv4) or 16 bytes
                            // (IPv6). It is compared only when the host parsed as an address, and
                            // a byte match returns at once.
                            hasSan = true;
                            if (isAddress && (length == 4 || length == 16))
                            {
                                byte[] ip = new byte[length];
                                Array.Copy(raw, pos, ip, 0, length);
                                if (new System.Net.IPAddress(ip).Equals(hostAddress))
                                    return true;
                            }
                        }
                        // Steps past the entry content, so other GeneralName kinds such as email
                        // or URI entries are skipped without setting hasSan.
                        pos += length;
                    }
                }
            }
            // The common name is used only when no DNS or IP entry exists, so a certificate whose
            // alternative names list other hosts never matches on its CN.
            if (!hasSan)
                dnsNames.Add(cert.GetNameInfo(X509NameType.SimpleName, false));

            foreach (string name in dnsNames)
            {
                if (string.IsNullOrEmpty(name))
                    continue;
                string pattern = name.Trim().TrimEnd('.');
                if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!isAddress && pattern.StartsWith("*.", StringComparison.Ordinal))
                {
                    int dot = host.IndexOf('.');
                    if (dot > 0 && string.Equals(pattern.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one DER tag byte and its length at pos, leaves pos at the start of the content,
        /// and returns false when the header or its content would cross limit. The short form is
        /// one byte under 0x80. The long form uses 1 to 3 following bytes, so 0x82 0x01 0x00 gives
        /// 256. A zero count (indefinite length) or more than 3 length bytes is rejected. On false,
        /// pos may already have moved.
        /// </summary>
        static bool ReadDerHeader(byte[] data, ref int pos, int limit, out byte tag, out int length)
        {
            tag = 0;
            length = 0;
            if (pos + 2 > limit)
                return false;
            tag = data[pos++];
            int b = data[pos++];
            if (b < 0x80)
                length = b;
            else
            {
                int count = b & 0x7F;
                if (count == 0 || count > 3 || pos + count > limit)
                    return false;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | data[pos++];
            }
            return length <= limit - pos;
        }

        /// <summary>
        /// Compares the whole flag value, so a case matches only a single status. A combination
        /// such as NotTimeValid together with Revoked falls through to OtherError. All five
        /// name-constraint flags map to InvalidName.
        /// </summary>
        CertificateStatus MapChainStatus(X509ChainStatusFlags statusFlags)
        {
            switch (statusFlags)
            {
                case X509ChainStatusFlags.NoError:
                    return CertificateStatus.ValidCertificate;
                case X509ChainStatusFlags.NotTimeValid:
                    return CertificateStatus.Expired;
                case X509ChainStatusFlags.NotTimeNested:
                    return CertificateStatus.InvalidNesting;
                case X509ChainStatusFlags.Revoked:
                    return CertificateStatus.Revoked;
                case X509ChainStatusFlags.NotSignatureValid:
                    return CertificateStatus.InvalidSignature;
                case X509ChainStatusFlags.NotValidForUsage:
                    return CertificateStatus.WrongUsage;
                case X509ChainStatusFlags.UntrustedRoot:
                    return CertificateStatus.UntrustedRoot;
                case X509ChainStatusFlags.RevocationStatusUnknown:
                    return CertificateStatus.RevocationFailure;
                case X509ChainStatusFlags.InvalidBasicConstraints:
                    return CertificateStatus.InvalidBasicConstraints;
                case X509ChainStatusFlags.InvalidNameConstraints:
                case X509ChainStatusFlags.HasNotSupportedNameConstraint:
                case X509ChainStatusFlags.HasNotDefinedNameConstraint:
                case X509ChainStatusFlags.HasNotPermittedNameConstraint:
                case X509ChainStatusFlags.HasExcludedNameConstraint:
                    return CertificateStatus.InvalidName;
                case X509ChainStatusFlags.OfflineRevocation:
                    return CertificateStatus.RevocationServerOffline;
                case X509ChainStatusFlags.PartialChain:
                    return CertificateStatus.InvalidChain;
                default:
                    return CertificateStatus.OtherError;
            }
        }

        /// <summary>
        /// Call only once the chain elements are no longer needed, since GetChainCertificates reads
        /// this chain.
        /// </summary>
        public void ReleaseChain()
        {
            chain?.Dispose();
        }
        /// <summary>
        /// Supplies the human-readable text appended to handshake error messages; statuses without
        /// a case get "Unknown error."
        /// </summary>
        private sealed class StatusMessages
        {
            internal static string GetStatusMessage(CertificateStatus status)
            {
                switch (status)
                {
                    case CertificateStatus.ValidCertificate:
                        return "The certificate is valid.";
                    case CertificateStatus.Expired:
                        return "A required certificate is not within its validity period.";
                    case CertificateStatus.InvalidBasicConstraints:
                        return "The certificate's basic constraints are invalid or missing.";
                    case CertificateStatus.InvalidChain:
                        return "A chain of certificates was not correctly created.";
                    case CertificateStatus.InvalidName:
                        return "The certificate has an invalid name. Either the name is not included in the permitted list, or it is explicitly excluded.";
                    case CertificateStatus.InvalidNesting:
                        return "The validity periods of the certification chain do not nest correctly.";
                    case CertificateStatus.InvalidPolicy:
                        return "The certificate has an invalid policy.";
                    case CertificateStatus.InvalidPurpose:
                        return "A certificate is being used for a non permitted purpose.";
                    case CertificateStatus.InvalidRole:
                        return "A certificate that can only be used as an end-entity is being used as a CA or visa versa.";
                    case CertificateStatus.InvalidSignature:
                        return "The signature of the certificate cannot be verified.";
                    case CertificateStatus.NoCNMatch:
                        return "The certificate's Common Name (CN) does not match the passed value.";
                    case CertificateStatus.ParentRevoked:
                        return "A certificate in the chain has been explicitly revoked by its issuer.";
                    case CertificateStatus.RevocationServerOffline:
                        return "Since the revocation server was offline, the called function was not able to complete the revocation check.";
                    case CertificateStatus.Revoked:
                        return "The certificate or signature has been revoked.";
                    case CertificateStatus.RevocationFailure:
                        return "The revocation process could not continue. The certificates could not be checked.";
                    case CertificateStatus.UntrustedRoot:
                        return "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
                    case CertificateStatus.UntrustedTestRoot:
                        return "The root certificate is a testing certificate and policy settings disallow test certificates.";
                    case CertificateStatus.WrongUsage:
                        return "The certificate is not valid for the requested usage.";
                    case CertificateStatus.OtherError:
                        return "The certificate is invalid.";
                    case CertificateStatus.NoRevocationCheck:
                        return "The revocation function was unable to check revocation for the certificate";
                    case CertificateStatus.Critical:
                        return "The certificate is being used for a purpose other than the purpose specified by its CA.";
                    default:
                        return "Unknown error.";
                }
            }
        }
    }
}
