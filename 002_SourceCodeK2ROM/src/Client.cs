using System;
using System.IO;
using System.Net.Sockets;

namespace SourceCode.K2ROM
{

/// <summary>
/// The TCP link to the CALRELIO Host Server. A message is framed with its length and its kind (1
/// the sign-in, 2 a call); a reply starts with its version and a bool, true and the result or
/// false and the server's message.
/// </summary>
internal class Client
{
    internal string         m_Name;
    internal sbyte          m_Version;
    internal TcpClient      m_Socket;

    /// <summary>The archive version agreed at sign-in.</summary>
    internal sbyte Version
    {
        get {return m_Version;}
    }

    internal Client(string name)
    {
        m_Name = name;
        // The highest archive version this library reads (4 adds Worklist.TotalCount). The
        // sign-in lowers it to the version the server agrees.
        m_Version = 4;
    }

    /// <summary>
    /// Signs in: an empty connection string as the OS account (Windows), any other as External
    /// with the string as given. Returns the reply, which holds the signed-in User.
    /// </summary>
    internal ArchiveX Connect(string server, int port, string conStr)
    {
        m_Socket = new TcpClient(server, port);
        ArchiveX ar = new ArchiveX();
        ar.AddVersion(m_Version);
        ar.AddString(m_Name);
        if (String.IsNullOrEmpty(conStr))
        {
            ar.AddByte((byte)K2CSC.AuthType.Windows);
            ar.AddString(Environment.UserName);
        }
        else
        {
            ar.AddByte((byte)K2CSC.AuthType.External);
            ar.AddString(conStr);
        }
        ar.Update();
        ArchiveX res = Call(ar, 1);
        m_Version = res.Version;
        return res;
    }

    /// <summary>
    /// Sends the archive and returns the reply after its bool; a refusal is thrown as an Exception
    /// with the server's message.
    /// </summary>
    internal ArchiveX Call(ArchiveX ar, int kind)
    {
        NetworkStream s = m_Socket.GetStream();
        Send(s, kind, ar);
        ArchiveX res = Receive(s, out kind);
        if (!res.GetBool())
            throw new Exception(res.GetString());
        return res;
    }

    /// <summary>
    /// Closes the link; a client whose Connect never reached the server has nothing to close.
    /// </summary>
    internal void Close()
    {
        if (m_Socket != null)
            m_Socket.Close();
    }

    /// <summary>
    /// Writes one frame: the length, the kind and the archive's buffer, in a single write.
    /// </summary>
    internal static void Send(Stream s, int kind, ArchiveX ar)
    {
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        w.Write(ar.m_Buffer.Length);
        w.Write(kind);
        w.Write(ar.m_Buffer);
        m.WriteTo(s);
    }

    /// <summary>
    /// Reads one frame; throws EndOfStreamException when the other side has closed.
    /// </summary>
    internal static ArchiveX Receive(Stream s, out int kind)
    {
        BinaryReader r = new BinaryReader(s);
        int length = r.ReadInt32();
        kind = r.ReadInt32();
        byte[] buffer = r.ReadBytes(length);
        if (buffer.Length < length)
            throw new EndOfStreamException();
        return new ArchiveX(buffer);
    }
}

}
