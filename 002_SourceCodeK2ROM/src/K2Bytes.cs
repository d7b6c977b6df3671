using System;

namespace SourceCode.K2ROM
{

/// <summary>
/// Reads a field value from the raw bytes that LoadFieldOnDemand returns, little-endian; a date is
/// the Int64 of DateTime.ToBinary and a decimal the four Int32s of decimal.GetBits.
/// </summary>
internal class K2Bytes
{
    internal static long GetInt64(byte[] buf)
    {
        return BitConverter.ToInt64(buf, 0);
    }
    internal static int GetInt32(byte[] buf)
    {
        return BitConverter.ToInt32(buf, 0);
    }
    internal static double GetDouble(byte[] buf)
    {
        return BitConverter.ToDouble(buf, 0);
    }
    internal static decimal GetDecimal(byte[] buf)
    {
        return new decimal(new int[] {BitConverter.ToInt32(buf, 0), BitConverter.ToInt32(buf, 4), BitConverter.ToInt32(buf, 8), BitConverter.ToInt32(buf, 12)});
    }
    internal static DateTime GetDateTime(byte[] buf)
    {
        return DateTime.FromBinary(GetInt64(buf));
    }
    internal static bool GetBool(byte[] buf)
    {
        return BitConverter.ToBoolean(buf, 0);
    }
}

}
