using System.Runtime.InteropServices;

namespace CyteLix.Core.Models;

/// <summary>
/// HAMLOG.EXE の固定長レコード 1 件分。
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = HamlogRecord.RecordLength)]
public unsafe struct HamlogRecord
{
    /// <summary>
    /// Key and Reserved take 17 + 16 = 33 bytes, so Body gets 2673 - 33 = 2640 bytes.
    /// </summary>
    public const int RecordLength = 2673;
    public const int CallsignLength = 17;

    public fixed byte Key[CallsignLength];

    public fixed byte Reserved[16];

    /// <summary>
    /// The sizes must keep adding up to RecordLength, or the explicit Size in StructLayout no
    /// longer matches the fields.
    /// </summary>
    public fixed byte Body[HamlogRecord.RecordLength - 33];
}
