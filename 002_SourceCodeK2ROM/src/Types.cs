/*
 * Declares the enumerations shared across the library, plus a timer callback delegate that takes
 * one state object. Every member carries an explicit number, and code that casts these enums to
 * bytes or integers writes and reads those numbers, so renumbering a member changes what is sent.
 */
namespace SourceCode.K2ROM
{
/// <summary>
/// Numbering starts at 1, so default(DataType), which is 0, matches no named member.
/// </summary>
internal enum DataType
{
    TypeBoolean = 1,
    TypeDate = 2,
    TypeDecimal = 3,
    TypeDouble = 4,
    TypeInteger = 5,
    TypeLong = 6,
    TypeString = 7,
    TypeBinary = 8
}

/// <summary>
/// Summary description for ProcInstStatus.
/// </summary>
public enum ProcInstStatus
{
    /// <summary>Error</summary>
    Error = 0,
    /// <summary>Running</summary>
    Running = 1,
    /// <summary>Active</summary>
    Active = 2,
    /// <summary>Completed</summary>
    Completed = 3,
    /// <summary>Stopped</summary>
    Stopped = 4,
    /// <summary>Deleted</summary>
    Deleted = 5,
    /// <summary>New</summary>
    New = 6
}

/// <summary>
/// Summary description for WorklistStatus.
/// </summary>
public enum WorklistStatus
{
    /// <summary>Available</summary>
    Available = 0,
    /// <summary>Open</summary>
    Open = 1,
    /// <summary>Allocated</summary>
    Allocated = 2,
    /// <summary>Sleep</summary>
    Sleep = 3
}

}

namespace K2CSC
{

internal enum AuthType
{
    Windows = 0,
    External = 1,
    Anonymous = 2,
    None = 3
}

}

/// <summary>CSingleTimerFunc</summary>
public delegate void CSingleTimerFunc(object state);

/// <summary>
/// The three Archive enums are backed by sbyte and list the same fourteen names with the same
/// values, 0 through 13.
/// </summary>
internal enum ArchiveValueKind : sbyte
{
    XString = 0,
    XInt64 = 1,
    XInt32 = 2,
    XInt16 = 3,
    XDateTime = 4,
    XBool = 5,
    XDouble = 6,
    XDecimal = 7,
    XObject = 8,
    XChar = 9,
    XByte = 10,
    XByteArray = 11,
    XVersion = 12,
    XGuid = 13
}

internal enum ArchiveDataTag : sbyte
{
    XString = 0,
    XInt64 = 1,
    XInt32 = 2,
    XInt16 = 3,
    XDateTime = 4,
    XBool = 5,
    XDouble = 6,
    XDecimal = 7,
    XObject = 8,
    XChar = 9,
    XByte = 10,
    XByteArray = 11,
    XVersion = 12,
    XGuid = 13
}

internal enum ArchiveCodeKind : sbyte
{
    XString = 0,
    XInt64 = 1,
    XInt32 = 2,
    XInt16 = 3,
    XDateTime = 4,
    XBool = 5,
    XDouble = 6,
    XDecimal = 7,
    XObject = 8,
    XChar = 9,
    XByte = 10,
    XByteArray = 11,
    XVersion = 12,
    XGuid = 13
}
