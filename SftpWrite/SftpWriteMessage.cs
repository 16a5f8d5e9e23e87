/*
 * Carries an SFTP write request made of a request id, file handle, file offset and data bytes. The
 * public constructor copies a slice of the caller's buffer for sending. The reader constructor
 * parses the same fields in the same order, and Serialize writes them back behind a leading
 * length.
 */
using System;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Util;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace SftpWrite {

internal class SftpWriteMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage {
    private byte[] handle;
    private long offset;
    private byte[] data;

    internal override string Name { 
        get {
            return "SSH_FXP_WRITE";
        }
    }

    internal byte[] GetHandle() {
        return handle;
    }
    
    internal long GetOffset() {
        return offset;
    }
    
    internal byte[] GetData() {
        return data;
    }
    
    public SftpWriteMessage(uint requestId, byte[] handle, long fileOffset, byte[] data, int offset, int length) : base(unchecked((byte)6))
    {
        SetRequestId(requestId);
        this.handle = handle;
        this.offset = fileOffset;
        // Copying the slice lets the caller reuse its buffer. BlockCopy throws ArgumentException
        // if offset plus length runs past the end of data.
        this.data = new byte[length];
        System.Buffer.BlockCopy(data, offset, this.data, 0, length); 
    }

    internal SftpWriteMessage(SSHDataReader reader, int length) : base(6, length)
    { 	
        SetRequestId(reader.ReadUInt32());
	    handle = reader.ReadString();
	    offset = reader.ReadInt64();
	    data = reader.ReadString();
    }

    internal override byte[] Serialize()
    {
        using (PacketWriter dataBuffer = new PacketWriter(data .Length + 100)) 
        {
            // The length counts the type byte, the 4-byte request id, a 4-byte length before the
            // handle and another before the data, and the 8-byte offset. For example, a 4-byte
            // handle and 10 bytes of data give 1+4+4+4+8+4+10 = 35.
            dataBuffer.Write(1 + 4 + 4 + handle.Length + 8 + 4 + data.Length);	    
            dataBuffer.WriteByte(GetMessageType());
            dataBuffer.Write(GetRequestId());
            dataBuffer.WriteAsString(handle); 
            dataBuffer.Write(offset);
            dataBuffer.WriteAsString(data);
            return dataBuffer.ToByteArray();
        }
    }

    public override string ToString() {
        StringBuilder buff = new StringBuilder(base.ToString());
        buff.Append(Environment.NewLine).Append("handle=").Append(HandleFormatter.ToHex(handle));
        buff.Append(",offset=").Append(offset).Append(",datalen=").Append(data.Length);            
        return buff.ToString();
    }
}

}
