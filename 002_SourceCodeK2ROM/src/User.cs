/*
 * Holds a user's name, fully qualified name, description, email and manager, plus a UserList of
 * the names of users they manage, and moves them through an ArchiveX. User.Save writes its
 * strings, then the managed list inline, then the FQN last, and Load reads in exactly that order,
 * so the FQN sits after the list in the stream. UserList stores plain strings in an ArrayList and
 * writes them as a count followed by each string.
 */
using System;

namespace SourceCode.K2ROM
{

/// <summary>
/// Summary description for User.
/// </summary>
public class User
{
    internal string         m_Name;
    internal string         m_FQN;
    internal string         m_Descr;
    internal string         m_Email;
    internal string         m_Manager;
    internal UserList       m_ManagedUsers;

    /// <summary>Name</summary>
    public string Name
    {
        get {return m_Name;}
    }
    /// <summary>FQN</summary>
    public string FQN
    {
        get {return m_FQN;}
    }
    /// <summary>Description</summary>
    public string Description
    {
        get {return m_Descr;}
    }
    /// <summary>Email</summary>
    public string Email
    {
        get {return m_Email;}
    }
    /// <summary>Manager</summary>
    public string Manager
    {
        get {return m_Manager;}
    }
    /// <summary>ManagedUsers</summary>
    public UserList ManagedUsers
    {
        get {return m_ManagedUsers;}
    }
    internal User()
    {
        // The list is created here so that Load can fill it and ManagedUsers is never null on a
        // constructed user.
        m_ManagedUsers = new UserList();
    }

    internal void Save(ArchiveX ar)
    {
        ar.AddString(m_Name);
        ar.AddString(m_Descr);
        ar.AddString(m_Email);
        ar.AddString(m_Manager);
        m_ManagedUsers.Save(ar);
        ar.AddString(m_FQN);
    }
    internal void Load(ArchiveX ar)
    {
        m_Name = ar.GetString();
        m_Descr = ar.GetString();
        m_Email = ar.GetString();
        m_Manager = ar.GetString();
        m_ManagedUsers.Load(ar);
        m_FQN = ar.GetString();
    }
}

/// <summary>
/// Summary description for UserList.
/// </summary>
public class UserList : System.Collections.IEnumerable
{
    internal System.Collections.ArrayList m_Items;

    /// <summary>GetEnumerator</summary>

    public virtual System.Collections.IEnumerator GetEnumerator()
    {
        return m_Items.GetEnumerator();
    }
    /// <summary>Item</summary>
    public string this[int Index]
    {
        // The as cast yields null for an element that is not a string, and an index outside 0 to
        // Count-1 throws from ArrayList.
        get {return m_Items[Index] as string;}
    }
    /// <summary>Count</summary>

    public int Count
    {
        get {return m_Items.Count;}
    }
    internal UserList()
    {
        m_Items = new System.Collections.ArrayList();
    }

    internal void Save(ArchiveX ar)
    {
        ar.AddInt32(m_Items.Count);
        for (int i = 0; i < m_Items.Count; i++)
            ar.AddString(m_Items[i] as string);
    }
    internal void Load(ArchiveX ar)
    {
        // Items are appended to whatever m_Items already holds, and a count of zero or less reads
        // no strings; for a count of 3 the loop runs with i at 3, 2 and 1 and reads three strings.
        int l = ar.GetInt32();
        if (0 < l)
        {
            for (uint i = (uint)l; i != 0; --i)
                m_Items.Add(ar.GetString());
        }
    }
}

}
