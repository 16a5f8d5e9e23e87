/*
 * Holds the SFTP version reply. One constructor builds it from a version number for sending. The
 * other parses it from a reader, taking the version and then name/data string pairs until the
 * reader is empty. Serialize writes only the type byte and the version; parsed extensions stay
 * readable through GetExtensions.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using EnterpriseDT.Net.Ssh.Tallelio.SSHCV2;
using EnterpriseDT.Net.Ssh.Tallelio.SSHC;

namespace SftpVersion {
internal class SftpVersionMessage : EnterpriseDT.Net.Ftp.Ssh.SFTPMessage {
    
    private int version;
    private StringDictionary extensions = new StringDictionary();

    internal override string Name { 
        get {
            return "SSH_FXP_VERSION";                
        }
    }

    public SftpVersionMessage(int version) : base((byte)2)
    {

        this.version = version;
    }

    internal SftpVersionMessage(SSHDataReader reader, int length) : base(unchecked((byte)2), length)
    {
	    version = reader.ReadInt32();	
        // Each extension is two length-prefixed strings decoded as ASCII. StringDictionary matches
        // names case-insensitively, and Add throws ArgumentException on a repeated name.
        while(reader.Available > 0) {
            string extensionName = Encoding.ASCII.GetString(reader.ReadString());
            string extensionData = Encoding.ASCII.GetString(reader.ReadString());             
            extensions.Add(extensionName, extensionData);
            log.Debug("Read version extension [" + extensionName + "," + extensionData + "]");                                                              
        }	
    }

    internal override byte[] Serialize()
    {
        PacketWriter dataBuffer = new PacketWriter();
        // The length field is 1 byte for the type plus 4 bytes for the Int32 version, which gives
        // 5.
        dataBuffer.Write(5);
        dataBuffer.WriteByte(2);
        dataBuffer.Write(version);            
	    return dataBuffer.ToByteArray();
    }

    public  override string ToString() {
        StringBuilder buff = new StringBuilder(base.ToString());
        buff.Append(Environment.NewLine).Append("version=").Append(version);
        buff.Append(Environment.NewLine).Append("extension count=").Append(extensions.Count);            
        return buff.ToString();
    }

    internal int Version
    {
        get 
        {
			return version;
        }
        
    }
    internal StringDictionary GetExtensions()
    {
	    return (extensions);
    }
}

}
