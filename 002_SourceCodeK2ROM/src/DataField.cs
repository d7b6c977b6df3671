/*
 * Writes the field's value into the archive under the archive kind matching its DataType, so the
 * reading side gets it back with the Get of that kind.
 */
using System;

namespace SourceCode.K2ROM
{

/// <summary>
/// The part of DataField that writes its value, the mirror of LoadValueFromArchive.
/// </summary>
public partial class DataField
{
    internal void SaveValueToArchive(ArchiveX ar)
    {
        // Each cast unboxes m_Value, so it must hold exactly the CLR type of its DataType; a null
        // string or byte array goes as length -1, while null for the value types throws on
        // unboxing.
        switch (m_Type)
        {
            case DataType.TypeLong:
                ar.AddInt64((long)m_Value);
                break;

            case DataType.TypeInteger:
                ar.AddInt32((int)m_Value);
                break;

            case DataType.TypeDouble:
                ar.AddDouble((double)m_Value);
                break;

            case DataType.TypeDecimal:
                ar.AddDecimal((decimal)m_Value);
                break;

            case DataType.TypeDate:
                ar.AddDateTime((DateTime)m_Value);
                break;

            case DataType.TypeString:
                ar.AddString((string)m_Value);
                break;

            case DataType.TypeBinary:
                ar.AddByteArray((byte[])m_Value);
                break;

            case DataType.TypeBoolean:
                ar.AddBool((bool)m_Value);
                break;
        }
    }
}

}
