/*
 * Carries out the SCP copy protocol over an SSH2 channel. Outgoing bytes go out through Transmit,
 * and incoming bytes are read from the ReceiveBuffer given through TransferBuffer, which must be
 * set before any read. To send a file, a 'C0644 size name' line goes out, the peer answers with a
 * zero byte, the file's bytes follow, and a closing zero byte is acknowledged again. To receive, a
 * zero byte invites the peer to send newline-terminated records. One 16384-byte buffer is shared
 * by line reads and data copies, so these calls must not overlap.
 */
using System;
using System.Text;
using System.IO;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    internal class SCPChannel : SSH2Channel
    {
        private static Logger log = Logger.GetLogger("SCPChannel");


        private ReceiveBuffer zReadBuffer;
        private byte[] cmd = new byte[16384];

        public SCPChannel(SSHConnection conn, int localChannel) : base(conn, ChannelType.SCP, localChannel)
        {

        }

        internal override void Close()
        {
            if (IsClosed)
            {
                log.Debug("Channel " + LocalChannelID + " already closed");
                return;
            }
            base.Close();
            log.Debug("SCP Channel " + LocalChannelID + "  closed");
        }
        internal ReceiveBuffer TransferBuffer
        {
            set { zReadBuffer = value; }
        }

        internal void SendFileHeader(string filename, long size)
        {
            // The mode is fixed at 0644 and the size is written in decimal, so a 1200-byte file
            // named a.txt gives 'C0644 1200 a.txt' followed by a newline.
            string header = "C0644 " + size + " " + filename + "\n";
            WriteAscii(header);
            ReadAck();
        }

        /// <summary>
        /// Ends a transfer started with SendFileHeader and WriteData: the zero byte tells the peer
        /// the data is complete, and ReadAck checks the peer's answer.
        /// </summary>
        internal void SendFileEnd()
        {
            SendOkResponse();
            ReadAck();
        }

        internal void WriteData(byte[] buf, int offset, int len)
        {
            Transmit(buf, offset, len);
        }


        internal void SendFile(Stream src, string filename, long size)
        {
            string header = "C0644 " + size + " " + filename + "\n";
            WriteAscii(header);
            ReadAck();

            // Exactly size bytes are copied, because the header has already announced that count
            // to the peer.
            writeStreamToStream(src, size);

            SendOkResponse();
            ReadAck();
        }

        /// <summary>
        /// Keeps receiving 'C' records into dst until an 'E' arrives or the line read fails; an
        /// IOException from reading the line is passed on to the caller.
        /// </summary>
        internal void ReceiveFile(Stream dst)
        {
            string msg;
            string[] items = new string[3];
            // This initial zero byte tells the sending peer to start emitting records.
            SendOkResponse();
            while (true)
            {
                // Any read error, including an error line from the peer, is passed on to the caller.
                msg = ReadResponseLine();
                char cmd = msg[0];
                switch (cmd)
                {
                    case 'E':
                        SendOkResponse();
                        return;

                    case 'T':
                        throw new System.IO.IOException("SCP time not supported: " + msg);

                    case 'D':
                        throw new System.IO.IOException("Directory copy not supported");

                    case 'C':
                        // After the split, items[1] holds the byte count. The header is
                        // acknowledged before the peer sends any data; then exactly that many
                        // bytes are read, the peer's trailing zero byte is checked, and the file
                        // is acknowledged.
                        splitCmdline(msg, items);
                        SendOkResponse();
                        long length = long.Parse(items[1]);
                        readStreamFromStream(dst, length);
                        ReadAck();
                        SendOkResponse();
                        break;

                    default:
                        SendErrorMessage("Unexpected cmd: " + msg);
                        throw new System.IO.IOException("SCP unexpected cmd: " + msg);
                }
            }
        }

        /// <summary>
        /// Takes only the next file's header and returns its length, leaving the data to be pulled
        /// with ReadData. FinishTransfer then repeats the acknowledgement steps that follow the
        /// data in ReceiveFile. Returns 0 when an 'E' record arrives instead of a header.
        /// </summary>
        internal long ReceiveFileHeader()
        {
            string msg;
            string[] items = new string[3];
            SendOkResponse();
            while (true)
            {
                msg = ReadResponseLine();
                char cmd = msg[0];
                switch (cmd)
                {
                    case 'E':
                        SendOkResponse();
                        return 0;

                    case 'T':
                        throw new System.IO.IOException("SCP time not supported: " + msg);

                    case 'D':
                        throw new System.IO.IOException("Directory copy not supported");

                    case 'C':
                        splitCmdline(msg, items);
                        SendOkResponse();
                        long length = long.Parse(items[1]);
                        return length;

                    default:
                        SendErrorMessage("Unexpected cmd: " + msg);
                        throw new System.IO.IOException("SCP unexpected cmd: " + msg);
                }
            }
        }

        internal int ReadData(byte[] dst, int offset, int len)
        {
            return zReadBuffer.Read(dst, offset, len);
        }


        internal void FinishTransfer()
        {
            ReadAck();
            SendOkResponse();
        }
        internal void SendOkResponse()
        {
            byte[] buf = new byte[1];

            Transmit(buf);
        }

        internal void WriteAscii(string str)
        {
            Transmit(Encoding.ASCII.GetBytes(str));
        }

        /// <summary>
        /// A leading byte of 1 marks what follows as an SCP error message for the peer.
        /// </summary>
        internal void SendErrorMessage(string str)
        {
            byte[] buf = new byte[1];
            buf[0] = (byte)1;

            Transmit(buf);
            Transmit(Encoding.ASCII.GetBytes(str));
        }

        /// <summary>
        /// Splits a record at its first two spaces and drops the leading record letter. For
        /// example, 'C0644 1200 my file.txt' gives '0644', '1200' and 'my file.txt', so a file name
        /// may contain spaces. With fewer than two spaces, the error is reported to the peer and an
        /// exception is thrown.
        /// </summary>
        private void splitCmdline(string str, string[] strs)
        {
            int p1 = str.IndexOf(' ');
            int p2 = str.IndexOf(' ', p1 + 1);

            if (p1 == -1 || p2 == -1)
            {
                String descr = "Syntax error in scp command";
                log.Error(descr + ": '" + str + "'");
                SendErrorMessage(descr);
                throw new System.IO.IOException(descr);
            }
            strs[0] = str.Substring(1, p1 - 1);
            strs[1] = str.Substring(p1 + 1, p2 - (p1 + 1));
            strs[2] = str.Substring(p2 + 1);
        }

        internal string ReadResponseLine()
        {
            int readLength = 0, b = 0;

            // Reads one byte at a time up to the newline, which is consumed but not stored; a -1
            // from the buffer ends the loop as end of stream.
            while ((b = zReadBuffer.ReadByte()) != 10 && b >= 0)
            {
                if (readLength >= cmd.Length)
                    throw new System.IO.IOException("SCP response line too long");
                cmd[readLength++] = (byte)b;
            }
            if (b == -1) throw new System.IO.IOException("SCP returned unexpected EOF");

            if (cmd[0] == 10) throw new System.IO.IOException("Unexpected <NL>");
            // A line starting with byte 1 or 2 is an error from the peer. Its text, without the
            // marker byte, becomes the exception message; code 2 passes the text through
            // unchanged.
            if (cmd[0] == 1 || cmd[0] == 2)
            {
                string desc = Encoding.ASCII.GetString(cmd, 1, readLength - 1);
                if (cmd[0] == 2) throw new System.IO.IOException(desc);
                throw new System.IO.IOException("SCP returned an unexpected error: " + desc);
            }

            return Encoding.ASCII.GetString(cmd, 0, readLength);
        }

        private void readStreamFromStream(Stream fs, long length)
        {
            long pos = 0;
            while (pos < length)
            {
                // Each read asks for the smaller of the bytes still due and the buffer length, so
                // a 40000-byte file is requested as 16384, 16384 and 7232 bytes.
                int readbytes = zReadBuffer.Read(cmd, 0, (int)(((length - pos) < (long)cmd.Length) ? (length - pos) : (long)cmd.Length));

                if (readbytes == -1)
                    throw new System.IO.IOException("SCP received an unexpected EOF");

                pos += readbytes;
                fs.Write(cmd, 0, readbytes);
            }
        }
        private void writeStreamToStream(Stream fs, long length)
        {
            long pos = 0;
            while (pos < length)
            {
                int readbytes =
                    fs.Read(cmd, 0, (int)(((length - pos) < (long)cmd.Length) ? (length - pos) : (long)cmd.Length));

                // A source that ends before the declared size throws, since the header already
                // promised that many bytes.
                if (readbytes <= 0)
                    throw new System.IO.IOException("SCP received an unexpected EOF");

                pos += readbytes;
                Transmit(cmd, 0, readbytes);
            }
        }

        /// <summary>
        /// Expects one acknowledgement byte, and 0 means success. Any other value is followed by a
        /// message line, which is read and thrown; code 2 keeps the bare message and other codes
        /// get a prefix.
        /// </summary>
        internal void ReadAck()
        {
            int readbytes = zReadBuffer.ReadByte();

            if (readbytes == 0)
            {
                return;
            }
            else if (readbytes == -1)
                throw new System.IO.IOException("SCP returned unexpected EOF");

            // read error message

            string s = ReadResponseLine();

            if (readbytes == 2)
                throw new System.IO.IOException(s);

            throw new System.IO.IOException("SCP returned an unexpected error: " + s);
        }
    }
}
