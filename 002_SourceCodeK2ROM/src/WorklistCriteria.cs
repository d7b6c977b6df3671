/*
 * Collects the paging, platform, managed-user, filter and sort settings for a worklist query and
 * serializes them into an ArchiveX. Callers build a criteria object, add filters and sort fields
 * one at a time, and Save then writes them in the order they were added; Load rebuilds the same
 * state from an archive. WCFilter and WCSort are plain records kept in the two ArrayLists. The
 * public enums at the end supply the byte codes written for each field, comparison, join and sort
 * direction, and Save and Load must keep the same field order.
 */
using System;

namespace SourceCode.K2ROM
{

/// <summary>
/// One filter condition: how it joins the condition before it, which field and sub-field it tests,
/// the comparison, and the value it compares against.
/// </summary>
internal class WCFilter
{
    public WCLogical m_Logical;
    public WCField m_Field;
    public string m_SubField;
    public WCCompare m_Compare;
    public object m_Value;
}
/// <summary>
/// One sort key; keys are written in the order they were added.
/// </summary>
internal class WCSort
{
    public WCField m_Field;
    public string m_SubField;
    public WCSortOrder m_SortOrder;
}

/// <summary>
/// Summary description for WorklistCriteria.
/// </summary>
public class WorklistCriteria
{
    /// <summary>
    /// The constructor sets StartIndex to 0 and Count to -1, the setters accept any value without
    /// checking, and both are sent as they stand.
    /// </summary>
    internal int m_Count;
    internal int m_StartIndex;
    internal string m_Platform;
    internal string m_ManagedUser;
    internal System.Collections.ArrayList m_Filters;
    internal System.Collections.ArrayList m_Sort;

    /// <summary>WorklistCriteria</summary>

    public WorklistCriteria()
    {
        m_Filters = new System.Collections.ArrayList();
        m_Sort = new System.Collections.ArrayList();
        m_StartIndex = 0;
        m_Count = -1;
    }

    /// <summary>AddFilterField</summary>
    public void AddFilterField(WCLogical Logical, WCField Field, string SubField, WCCompare Compare, object Value)
    {
        WCFilter f = new WCFilter();
        // The first filter has nothing before it to join, so its Logical is forced to And whatever
        // the caller passes; adding (Or, ActivityName, ...) to an empty list stores And, while the
        // same call on a list that already holds one filter keeps Or.
        f.m_Logical = (m_Filters.Count == 0) ? WCLogical.And : Logical;
        f.m_Field = Field;
        f.m_SubField = SubField;
        f.m_Compare = Compare;
        f.m_Value = Value;
        m_Filters.Add(f);
    }
    /// <summary>AddFilterField</summary>
    public void AddFilterField(WCLogical Logical, WCField Field, WCCompare Compare, object Value)
    {
        // The shorter overloads pass an empty SubField, and the three-argument form also passes
        // And.
        AddFilterField(Logical, Field, "", Compare, Value);
    }
    /// <summary>AddFilterField</summary>

    public void AddFilterField(WCField Field, WCCompare Compare, object Value)
    {
        AddFilterField(WCLogical.And, Field, "", Compare, Value);
    }

    /// <summary>AddSortField</summary>

    public void AddSortField(WCField Field, string SubField, WCSortOrder SortOrder)
    {
        WCSort s = new WCSort();
        s.m_Field = Field;
        s.m_SubField = SubField;
        s.m_SortOrder = SortOrder;
        m_Sort.Add(s);
    }
    /// <summary>AddSortField</summary>

    public void AddSortField(WCField Field, WCSortOrder SortOrder)
    {
        // Passes an empty sub-field, as the filter overloads do.
        AddSortField(Field, "", SortOrder);
    }

    /// <summary>StartIndex</summary>

    public int StartIndex
    {
        get {return m_StartIndex;}
        set {m_StartIndex = value;}
    }
    /// <summary>Count</summary>

    public int Count
    {
        get {return m_Count;}
        set {m_Count = value;}
    }
    /// <summary>Platform</summary>
    public string Platform
    {
        get {return m_Platform;}
        set {m_Platform = value;}
    }
    /// <summary>ManagedUser</summary>
    public string ManagedUser
    {
        get {return m_ManagedUser;}
        set {m_ManagedUser = value;}
    }

    /// <summary>
    /// The layout is platform, managed user, start index and count, then the filter count followed
    /// by each filter's logical, field, sub-field, comparison and value, then the sort count
    /// followed by each sort's field, sub-field and order.
    /// </summary>
    internal void Save(ArchiveX ar)
    {
        ar.AddString(m_Platform);
        ar.AddString(m_ManagedUser);
        ar.AddInt32(m_StartIndex);
        ar.AddInt32(m_Count);
        ar.AddInt32(m_Filters.Count);
        for (int i = 0; i < m_Filters.Count; i++)
        {
            WCFilter f = m_Filters[i] as WCFilter;
            // Enums are narrowed to a byte, so only their numeric values reach the archive; every
            // value in the enums shown fits in a byte.
            ar.AddByte((byte)f.m_Logical);
            ar.AddByte((byte)f.m_Field);
            ar.AddString(f.m_SubField);
            ar.AddByte((byte)f.m_Compare);
            // The value is written as an untyped object, and Load reads it back with GetObjectW.
            ar.AddObject(f.m_Value);
        }
        ar.AddInt32(m_Sort.Count);
        for (int i = 0; i < m_Sort.Count; i++)
        {
            WCSort s = m_Sort[i] as WCSort;
            ar.AddByte((byte)s.m_Field);
            ar.AddString(s.m_SubField);
            ar.AddByte((byte)s.m_SortOrder);
        }
    }

    /// <summary>
    /// Filters and sorts are appended to the existing lists, so loading into criteria that already
    /// have entries adds to them, and a count of zero or less reads nothing.
    /// </summary>
    internal void Load(ArchiveX ar)
    {
        this.m_Platform = ar.GetString();
        this.m_ManagedUser = ar.GetString();
        this.m_StartIndex = ar.GetInt32();
        this.m_Count = ar.GetInt32();
        int l = ar.GetInt32();
        if (0 < l)
        {
            for (uint i = (uint)l; i != 0; --i)
            {
                WCFilter f = new WCFilter();
                // Bytes are cast straight back to the enums, so a byte with no named member still
                // yields an enum holding that number.
                f.m_Logical = (WCLogical)ar.GetByte();
                f.m_Field = (WCField)ar.GetByte();
                f.m_SubField = ar.GetString();
                f.m_Compare = (WCCompare)ar.GetByte();
                f.m_Value = ar.GetObjectW();
                m_Filters.Add(f);
            }
        }
        l = ar.GetInt32();
        if (0 < l)
        {
            for (uint i = (uint)l; i != 0; --i)
            {
                WCSort s = new WCSort();
                s.m_Field = (WCField)ar.GetByte();
                s.m_SubField = ar.GetString();
                s.m_SortOrder = (WCSortOrder)ar.GetByte();
                m_Sort.Add(s);
            }
        }
    }
}

/// <summary>
/// The field a filter or sort names; a data field also names the field in SubField.
/// </summary>
public enum WCField
{
    /// <summary>ProcessFolio</summary>
    ProcessFolio = 0,
    /// <summary>ProcessFullName</summary>
    ProcessFullName = 1,
    /// <summary>ProcessPriority</summary>
    ProcessPriority = 2,
    /// <summary>ProcessStartDate</summary>
    ProcessStartDate = 3,
    /// <summary>ProcessData</summary>
    ProcessData = 4,
    /// <summary>ActivityName</summary>
    ActivityName = 5,
    /// <summary>ActivityPriority</summary>
    ActivityPriority = 6,
    /// <summary>ActivityStartDate</summary>
    ActivityStartDate = 7,
    /// <summary>ActivityData</summary>
    ActivityData = 8,
    /// <summary>EventName</summary>
    EventName = 9,
    /// <summary>WorklistItemStatus</summary>
    WorklistItemStatus = 10
}

/// <summary>
/// Summary description for WCLogical.
/// </summary>
public enum WCLogical
{
    /// <summary>And</summary>
    And = 0,
    /// <summary>Or</summary>
    Or = 1
}

/// <summary>
/// Summary description for WCCompare.
/// </summary>
public enum WCCompare
{
    /// <summary>Equal</summary>
    Equal = 0,
    /// <summary>NotEqual</summary>
    NotEqual = 1,
    /// <summary>Less</summary>
    Less = 2,
    /// <summary>LessOrEqual</summary>
    LessOrEqual = 3,
    /// <summary>Greater</summary>
    Greater = 4,
    /// <summary>GreaterOrEqual</summary>
    GreaterOrEqual = 5,
    /// <summary>Like</summary>
    Like = 6,
    /// <summary>NotLike</summary>
    NotLike = 7
}

/// <summary>
/// Summary description for WCSortOrder.
/// </summary>
public enum WCSortOrder
{
    /// <summary>Ascending</summary>
    Ascending = 0,
    /// <summary>Descending</summary>
    Descending = 1
}
}
