/*
 * Represents one named field of a process instance, whose value may arrive with the instance or be
 * fetched later. Load reads the value only when the archive does not mark it as on demand. The
 * Value getter then fetches a missing value from the server once through LoadValue, and the setter
 * marks the field modified. Save writes the field back, leaving out an on-demand value that was
 * never fetched, and the archive version decides which parts are present.
 */
using System;

namespace SourceCode.K2ROM
{

/// <summary>
/// Summary description for XmlField.
/// </summary>
public class XmlField
{
    internal int            m_ID;
    internal string         m_Name;
    internal string         m_Value;
    internal string         m_MetaData;
    internal string         m_Schema;
    internal string         m_Xsl;
    internal bool           m_Modified;
    internal bool           m_OnDemand;
    internal bool           m_Loaded;
    internal ProcessInstance    m_ProcInst;

    /// <summary>Name</summary>
    public string Name
    {
        get {return m_Name;}
    }
    /// <summary>Value</summary>
    public string Value
    {
        get
        {
            // m_Loaded is set only after LoadValue returns, so a call that throws leaves the field
            // unloaded and the next read tries again.
            if (!m_Loaded)
            {
                LoadValue();
                m_Loaded = true;
            }
            return m_Value;
        }
        set
        {
            // Setting the value marks the field loaded, so a later read does not replace it from
            // the server, and modified, so XmlFields.Save includes it.
            m_Modified = true;
            m_Loaded = true;
            m_Value = value;
        }
    }
    /// <summary>MetaData</summary>
    public string MetaData
    {
        get {return m_MetaData;}
    }
    /// <summary>Schema</summary>
    public string Schema
    {
        get {return m_Schema;}
    }
    /// <summary>Xsl</summary>
    public string Xsl
    {
        get {return m_Xsl;}
    }

    internal XmlField(ProcessInstance pi)
    {
        m_Modified = false;
        m_ProcInst = pi;
    }
    internal XmlField()
    {
        m_Modified = false;
        m_Loaded = false;
    }

    internal void Save(ArchiveX ar)
    {
        ar.AddInt32(m_ID);
        ar.AddString(m_Name);
        if (ar.Version >= 2)
        {
            // s is false only for an on-demand field that was never loaded; with OnDemand true and
            // Loaded false this writes true and no value, and every other case writes false
            // followed by the value.
            bool s = m_OnDemand && !m_Loaded ? false : true;
            ar.AddBool(!s);
            if (s)
                ar.AddString(m_Value);
        }
        else
            ar.AddString(m_Value);
        ar.AddString(m_MetaData);
        ar.AddString(m_Schema);
        if (ar.Version >= 2)
            ar.AddString(m_Xsl);
        // A trailing flag that Load reads and discards.
        ar.AddBool(true);
    }

    internal void Load(ArchiveX ar)
    {
        m_ID = ar.GetInt32();
        m_Name = ar.GetString();
        // Below version 1 no flag is read, so m_OnDemand keeps its current value and the value
        // string is read only when that is false.
        if (ar.Version >= 1)
            m_OnDemand = ar.GetBool();
        if (!m_OnDemand)
        {
            m_Value = ar.GetString();
            m_Loaded = true;
        }
        m_MetaData = ar.GetString();
        m_Schema = ar.GetString();
        if (ar.Version >= 1)
            m_Xsl = ar.GetString();
        ar.GetBool();
    }

    internal void LoadValue()
    {
        ArchiveX a = new ArchiveX();
        a.AddVersion(m_ProcInst.m_Connection.Version);
        a.AddString("LoadFieldOnDemand");
        // A field with a nonzero ID is identified by the instance ID and the field ID; otherwise
        // it is identified by the process ID and the field name.
        if (m_ID != 0)
        {
            a.AddBool(true);
            a.AddInt32(m_ProcInst.m_ID);
            a.AddInt32(m_ID);
            a.AddBool(false);
        }
        else
        {
            a.AddBool(false);
            a.AddBool(false);
            a.AddInt32(m_ProcInst.m_ProcID);
            a.AddString(m_Name);
            a.AddBool(false);
        }
        a.Update();
        ArchiveX ret = m_ProcInst.m_Connection.CallFunction(a);
        // The first string of the reply becomes the value.
        m_Value = ret.GetString();
    }
}

}
