using System;

namespace SourceCode.K2ROM
{

/// <summary>
/// A list of IDs as a reply carries it: the count, then one Int32 per ID.
/// </summary>
internal class IntList
{
    internal System.Collections.ArrayList m_Items;

    /// <summary>Item</summary>
    internal int this[int Index]
    {
        get {return (int)m_Items[Index];}
    }
    /// <summary>Count</summary>
    internal int Count
    {
        get {return m_Items.Count;}
    }
    internal IntList()
    {
        m_Items = new System.Collections.ArrayList();
    }

    internal void Load(ArchiveX ar)
    {
        int l = ar.GetInt32();
        for (int i = 0; i < l; i++)
            m_Items.Add(ar.GetInt32());
    }
}

}
