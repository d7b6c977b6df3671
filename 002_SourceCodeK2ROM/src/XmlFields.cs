/*
 * Keeps a process instance's XmlField objects in a Hashtable keyed by upper-cased name, which
 * gives lookup by name that ignores case, plus positional access and enumeration over the fields
 * themselves. Load reads a count and then that many fields from an archive. Save writes back only
 * modified fields, or every field when the process instance's m_SaveAllFields flag is set, and
 * patches the count afterwards. FieldEnumerator turns the Hashtable's dictionary enumerator into
 * one that yields the fields as values.
 */
using System;
using System.Collections;

namespace SourceCode.K2ROM
{

/// <summary>
/// Summary description for XmlFields.
/// </summary>
public class XmlFields : System.Collections.IEnumerable
{
    internal Hashtable m_Items;
    internal ProcessInstance m_ProcInst;

    /// <summary>GetEnumerator</summary>
    public virtual System.Collections.IEnumerator GetEnumerator()
    {
        return (System.Collections.IEnumerator)(new FieldEnumerator(m_Items.GetEnumerator()));
    }

    /// <summary>Item</summary>
    public XmlField this[int Index]
    {
        get
        {
            // Positions follow the Hashtable's internal order, not the order in which fields were
            // added, and each lookup walks Index+1 steps; Index 2 moves the enumerator three
            // times.
            if (Index >= 0 && Index < m_Items.Count)
            {
                System.Collections.IEnumerator e = GetEnumerator();
                e.MoveNext();

                if (0 < Index)
                {
                    for (uint i = (uint)Index; i != 0; --i)
                        e.MoveNext();
                }
                return (XmlField)e.Current;
            }
            else
                throw new Exception("Index out of range");
        }
    }
    /// <summary>Count</summary>
    public int Count
    {
        get {return m_Items.Count;}
    }

    internal XmlFields(ProcessInstance pi)
    {
        m_Items = new Hashtable();
        m_ProcInst = pi;
    }

    internal void Save(ArchiveX ar)
    {
        // The count is unknown until the fields are filtered, so a zero is written first and
        // SetInt32 later overwrites it at p with the number actually saved.
        int p = ar.Position;
        ar.AddInt32(0);
        System.Collections.IEnumerator e = GetEnumerator();
        int i = 0;
        if (e.MoveNext())
        {
            do
            {
                XmlField f = e.Current as XmlField;
                if (f.m_Modified || m_ProcInst.m_SaveAllFields)
                {
                    i++;
                    f.Save(ar);
                }
            }
            while (e.MoveNext());
        }
        ar.SetInt32(p, i);
    }

    internal void Load(ArchiveX ar)
    {
        int i = ar.GetInt32();
        if (0 < i)
        {
            for (uint n = (uint)i; n != 0; --n)
            {
                XmlField f = new XmlField(m_ProcInst);
                f.Load(ar);
                Add(f);
            }
        }
    }

    internal XmlField GetItem(string Index)
    {
        // Hashtable returns null for a missing key, so an unknown name yields null rather than
        // throwing.
        return (XmlField)m_Items[Index.ToUpper()];
    }

    internal void Add(XmlField data)
    {
        // Keys are upper-cased, so two names that differ only in case collide, and Hashtable.Add
        // throws on a duplicate key.
        m_Items.Add(data.m_Name.ToUpper(), data);
    }

    internal void LoadBytes(byte[] bytes)
    {
        ArchiveX ar = new ArchiveX(bytes);
        Load(ar);
    }
}

internal class FieldEnumerator : System.Collections.IEnumerator
{
    public FieldEnumerator(System.Collections.IDictionaryEnumerator enu)
    {
        m_Enum = enu;
    }

    public virtual object Current
    {
        // Yields the entry's value, the XmlField, rather than a DictionaryEntry.
        get {return m_Enum.Value;}
    }
    public virtual bool MoveNext()
    {
        return m_Enum.MoveNext();
    }
    public virtual void Reset()
    {
        m_Enum.Reset();
    }

    public System.Collections.IDictionaryEnumerator m_Enum;
}

}
