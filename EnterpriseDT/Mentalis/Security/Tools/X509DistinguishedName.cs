using Org.BouncyCastle.Asn1.X509;
using EnterpriseDT.Util.Debug;
using System.Collections.Generic;
using System.Text;

namespace EnterpriseDT.Mentalis.Security.Tools
{
    /// <summary>
    /// An X509 certificate subject and issuer distinguished name class.
    /// </summary>
    public class X509DistinguishedName
    {
        /// <summary>
        /// Every component stays null until set. A parsed name fills only the components it
        /// contains.
        /// </summary>
        private string commonName;
        private string organization;
        private string organizationalUnit;
        private string street;
        private string locality;
        private string state;
        private string country;
        private string email;

        private Logger log = Logger.GetLogger("X509DistinguishedName");

        /// <summary>
        /// Ctor
        /// </summary>
        public X509DistinguishedName() {}

        /// <summary>
        /// Constructs a new <see cref="X509DistinguishedName" /> instance.
        /// </summary>
        /// <param name="nameString">The distinguished name in string format.</param>
        public X509DistinguishedName(string nameString) {
            // nameString must not be null, because it is enumerated directly. Commas and
            // semicolons both separate components, and a backslash makes the next character
            // literal, so "O=A\, B" keeps "A, B".
            string[] components = SplitEscaped(nameString, ",;", '\\');

            foreach (string c in components) {
                // Splits on every '=', but only the text between the first and second is used, so
                // "CN=a=b" gives "a". Only the name is trimmed; the value keeps its spaces.
                string[] nameAndValue = c.Split(new char[] { '=' });
                // A component without '=' is logged and skipped instead of failing the whole
                // parse.
                if (nameAndValue.Length < 2) {
                    log.Warn("Ignoring non-conforming DN component: {0}", null, c);
                    continue;
                }
                string name = nameAndValue[0].Trim();
                string value = nameAndValue[1];
                // Two double quotes stand for an explicit empty value.
                if (value == "\"\"") value = "";

                // Keys match case-sensitively. Unknown keys, lowercase forms included, are dropped
                // silently, and a repeated key keeps its last value.
                switch (name) {
                    case "CN": CommonName = value; break;
                    case "O": Organization = value; break;
                    case "OU": OrganizationalUnit = value; break;
                    case "STREET": Street = value; break;
                    case "L": Locality = value; break;
                    case "S": State = value; break;
                    case "C": Country = value; break;
                    case "E": Email = value; break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Very crude function to parse a distinguished name.
        /// </summary>
        private string[] SplitEscaped(string input, string delimiters, char escapeChar)
        {
            List<string> ret = new List<string>();
            // True when the previous character was a backslash that has not yet been used to
            // escape anything.
            bool ignoreDelimiter = false;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in input)
            {
                if (ch == escapeChar)
                {
                    // A doubled backslash gives one literal backslash.
                    if (ignoreDelimiter)
                    {
                        sb.Append(escapeChar);
                        ignoreDelimiter = false;
                    }
                    else
                    {
                        ignoreDelimiter = true;
                    }
                }
                else if (!ignoreDelimiter && delimiters.Contains(ch.ToString()))
                {
                    // Empty components, as from ",," or a trailing comma, are dropped.
                    if (sb.Length > 0)
                    {
                        ret.Add(sb.ToString());
                        sb = new StringBuilder();
                    }
                }
                else
                {
                    // The escaped character is kept and its backslash dropped. A lone backslash at
                    // the end of the input is discarded.
                    sb.Append(ch);
                    ignoreDelimiter = false;
                }
            }
            if (sb.Length > 0)
                ret.Add(sb.ToString());
            return ret.ToArray();
        }

        /// <summary>
        /// Gets or sets the common name component of the subject or issuer name.
        /// </summary>
        public string CommonName {
            get {
                return commonName;
            }
            set {
                commonName = value;
            }
        }

        /// <summary>
        /// Gets or sets the organization component of the subject or issuer name.
        /// </summary>
        public string Organization {
            get {
                return organization;
            }
            set {
                organization = value;
            }
        }

        /// <summary>
        /// Gets or sets the organizational unit component of the subject or issuer name.
        /// </summary>
        public string OrganizationalUnit {
            get {
                return organizationalUnit;
            }
            set {
                organizationalUnit = value;
            }
        }

        /// <summary>
        /// Gets or sets the street component of the subject or issuer name.
        /// </summary>
        public string Street {
            get {
                return street;
            }
            set {
                street = value;
            }
        }

        /// <summary>
        /// Gets or sets the locality component of the subject or issuer name.
        /// </summary>
        public string Locality {
            get {
                return locality;
            }
            set {
                locality = value;
            }
        }

        /// <summary>
        /// Gets or sets the state or province component of the subject or issuer name.
        /// </summary>
        public string State {
            get {
                return state;
            }
            set {
                state = value;
            }
        }

        /// <summary>
        /// Gets or sets the country component of the subject or issuer name.
        /// </summary>
        public string Country {
            get {
                return country;
            }
            set {
                country = value;
            }
        }

        /// <summary>
        /// Gets or sets the email component of the subject or issuer name.
        /// </summary>
        public string Email {
            get {
                return email;
            }
            set {
                email = value;
            }
        }
    }
}
