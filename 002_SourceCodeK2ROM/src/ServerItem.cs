/*
 * Wraps one server item as a process instance, an activity instance destination and an event
 * instance, all created together from one connection, and sends the item back to the server.
 * Finish and Update each build an ArchiveX request named FinishServerItem, append the item through
 * Save, add two flags, then pass the request to the connection's CallFunction. Save and Load write
 * and read the same fields in the same order, so changing one requires changing the other.
 */
using System;
using System.Runtime.InteropServices;

namespace SourceCode.K2ROM
{

/// <summary>
/// Summary description for ServerItem.
/// </summary>
public class ServerItem
{
    internal int m_ID;
    internal ProcessInstance m_ProcInst;
    internal ActivityInstanceDestination m_ActInstDest;
    internal EventInstance m_EventInst;
    internal string m_SerialNumber;
    internal Connection m_Connection;

    /// <summary>ProcessInstance</summary>
    public ProcessInstance ProcessInstance
    {
        get {return m_ProcInst;}
    }
    /// <summary>ActivityInstanceDestination</summary>
    public ActivityInstanceDestination ActivityInstanceDestination
    {
        get {return m_ActInstDest;}
    }
    /// <summary>EventInstance</summary>
    public EventInstance EventInstance
    {
        get {return m_EventInst;}
    }
    /// <summary>SerialNumber</summary>
    public string SerialNumber
    {
        get {return m_SerialNumber;}
    }

    /// <summary>Finish</summary>
    public void Finish([MarshalAs(UnmanagedType.U1)] bool Sync)
    {
        // Finish(Sync) sends the caller's flag and then true, while Update sends false for both,
        // so the two requests differ only in these last two flags.
        ArchiveX a = new ArchiveX();
        a.AddVersion(m_Connection.Version);
        a.AddString("FinishServerItem");
        Save(a);
        a.AddBool(Sync);
        a.AddBool(true);
        a.Update();
        m_Connection.CallFunction(a);
    }
    /// <summary>Finish</summary>
    public void Finish()
    {
        Finish(false);
    }
    /// <summary>Update</summary>
    public void Update()
    {
        ArchiveX a = new ArchiveX();
        a.AddVersion(m_Connection.Version);
        a.AddString("FinishServerItem");
        Save(a);
        a.AddBool(false);
        a.AddBool(false);
        a.Update();
        m_Connection.CallFunction(a);
    }

    internal ServerItem(Connection con)
    {
        m_Connection = con;
        // The destination is built on the process instance just created, so the process instance
        // must be constructed first.
        m_ProcInst = new ProcessInstance(m_Connection);
        m_ActInstDest = new ActivityInstanceDestination(m_ProcInst);
        m_EventInst = new EventInstance();
    }

    /// <summary>
    /// The order here is ID, serial number, process instance, destination, then event instance, and
    /// it must match Load field for field or every later value is read from the wrong place.
    /// </summary>
    internal void Save(ArchiveX ar)
    {
        ar.AddInt32(m_ID);
        ar.AddString(m_SerialNumber);
        m_ProcInst.Save(ar);
        m_ActInstDest.Save(ar);
        m_EventInst.Save(ar);
    }
    internal void Load(ArchiveX ar)
    {
        m_ID = ar.GetInt32();
        m_SerialNumber = ar.GetString();
        m_ProcInst.Load(ar);
        m_ActInstDest.Load(ar);
        m_EventInst.Load(ar);
    }
}

}
