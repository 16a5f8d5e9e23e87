/*
 * Recognises and unpacks public keys in the SSH2 public key file layout. That layout is a begin
 * marker line, optional 'Name: value' header lines, base64 key data lines and an end marker line.
 * GetKeyBlob returns the decoded key blob, and GetAlgorithm reads the leading algorithm name from
 * it. No comment is ever extracted.
 */
using System;
using System.IO;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    /// <summary>
    /// Reads public keys held in the SSH2 public key file format.
    /// </summary>
    internal class SECSHPublicKeyFormat : IPublicKeyFormat
    {
        private static Logger log = Logger.GetLogger("SECSHPublicKeyFormat");

        private const string BEGIN_MARKER = "---- BEGIN SSH2 PUBLIC KEY ----";
        private const string END_MARKER = "---- END SSH2 PUBLIC KEY ----";

        public bool IsFormatted(byte[] bytes)
        {
            string str = Encoding.ASCII.GetString(bytes);
            // Both markers need only appear somewhere in the bytes, in any order; the stricter
            // line-by-line parse happens in GetKeyBlob.
            if (str.IndexOf(BEGIN_MARKER) >= 0 && str.IndexOf(END_MARKER) >= 0) return true;
            return false;
        }

        public byte[] GetKeyBlob(byte[] bytes)
        {
            StreamReader reader = new StreamReader(new MemoryStream(bytes));
            try
            {
                string line;

                // skip everything up to the begin marker
                while (true)
                {
                    line = reader.ReadLine();
                    if (line == null)
                    {
                        String descr = "Incorrect file format - should start with '" + BEGIN_MARKER + "'";
                        log.Error(descr);
                        throw new SFTPException(descr);
                    }
                    // EndsWith allows other text to come before the marker on the same line.
                    if (line.EndsWith(BEGIN_MARKER))
                        break;
                }

                // skip the headers, including continued header lines
                while (true)
                {
                    line = reader.ReadLine();
                    if (line == null)
                    {
                        String descr = "Incorrect file format - data missing";
                        log.Error(descr);
                        throw new SFTPException(descr);
                    }
                    // A header is recognised by ': ' after its first character. A value ending in
                    // a backslash continues on the next line, so those continuation lines are read
                    // past here.
                    if (line.IndexOf(": ") > 0)
                    {
                        while (line.EndsWith("\\"))
                            line = reader.ReadLine();
                    }
                    else
                    {
                        // The first line that is not a header is already the start of the key
                        // data, and it stays in line for the loop below.
                        break;
                    }
                }

                // collect the key data up to the end marker
                string data = "";
                while (true)
                {
                    data += line;
                    line = reader.ReadLine();
                    if (line == null)
                    {
                        String descr = "Incorrect file format - data missing";
                        log.Error(descr);
                        throw new SFTPException(descr);
                    }
                    if (line.EndsWith(END_MARKER))
                        break;
                }

                return Base64.Decode(Encoding.ASCII.GetBytes(data));
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// The algorithm name at the start of the key blob
        /// </summary>
        public string GetAlgorithm(byte[] bytes)
        {
            // The blob starts with the algorithm name as a length-prefixed SSH string, for example
            // 'ssh-rsa'.
            return Encoding.ASCII.GetString(new EnterpriseDT.Net.Ssh.Tallelio.SSHC.SSHDataReader(GetKeyBlob(bytes)).ReadString());
        }

        public string GetKeyComment(byte[] bytes)
        {
            return null;
        }
    }
}
