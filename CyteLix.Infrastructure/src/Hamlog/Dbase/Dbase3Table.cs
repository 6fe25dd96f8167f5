/*
 * Reads a dBASE III table held wholly in one byte array. The private constructor decodes the fixed
 * 32-byte header and builds the list of field descriptors with running offsets. GetRecord and
 * GetFieldBytes then slice records and field values out of the same array by arithmetic. Parse is
 * the only way to create an instance.
 */
using System.Buffers.Binary;
using System.Text;

namespace CyteLix.Infrastructure.Hamlog.Dbase;

/// <summary>
/// dBASE III の 32 バイトフィールド記述子 1 件。フィールド値のバイト列は
/// 固定長領域（<see cref="Length"/>）の中でスペース（0x20）パディングされる。
/// </summary>
public sealed record Dbase3Field(string Name, char Type, int Offset, int Length);

/// <summary>
/// 依存性ゼロの dBASE III 読取（spec §6.9）。HDB は非常に素直な dbf なので、
/// ヘッダ・フィールド記述子・レコードを直接解釈する。
/// ここではバイト列を解釈するだけで、文字列化（CP932 デコード）は呼び出し側が行う。
/// </summary>
public sealed class Dbase3Table
{
    /// <summary>
    /// The whole file is kept, and records are returned as views into it.
    /// </summary>
    private readonly byte[] _bytes;

    public IReadOnlyList<Dbase3Field> Fields { get; }
    public int HeaderSize { get; }
    public int RecordSize { get; }
    public int RecordCount { get; }

    /// <summary>ヘッダ日付（最終更新日）。月日が範囲外なら null。</summary>
    public DateOnly? LastUpdated { get; }

    private Dbase3Table(byte[] bytes)
    {
        _bytes = bytes;
        // The 32-byte header must be present before offsets 1 to 11 are read.
        if (bytes.Length < 32)
            throw new InvalidDataException("dBASE ヘッダが不足しています");

        var yy = bytes[1];
        var mm = bytes[2];
        var dd = bytes[3];
        if (mm is >= 1 and <= 12 && dd is >= 1 and <= 31)
        {
            // Two-digit year pivot: byte 24 gives 2024, byte 95 gives 1995.
            var year = yy < 50 ? 2000 + yy : 1900 + yy;
            LastUpdated = new DateOnly(year, mm, dd);
        }
        // Header bytes 4 to 7 hold the record count, 8 to 9 the header length and 10 to 11 the
        // record length, all little-endian.
        RecordCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
        HeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(8, 2));
        RecordSize = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(10, 2));
        Fields = ParseFields(bytes, HeaderSize);
    }

    public static Dbase3Table Parse(byte[] bytes) => new(bytes);

    private static List<Dbase3Field> ParseFields(byte[] bytes, int headerSize)
    {
        var fields = new List<Dbase3Field>();
        var offset = 1; // 先頭はレコードの削除フラグ（1 バイト）

        // 記述子は 32 バイトずつ。0x0D がヘッダ終端マーカー。
        for (var descOffset = 32; descOffset + 32 <= headerSize; descOffset += 32)
        {
            if (bytes[descOffset] == 0x0D) break;

            var nameLen = 0;
            while (nameLen < 11 && bytes[descOffset + nameLen] != 0x00) nameLen++;
            var name = Encoding.ASCII.GetString(bytes, descOffset, nameLen);

            var type = (char)bytes[descOffset + 11];
            // Byte 11 of a descriptor is the type and byte 16 the one-byte length, so a field
            // spans 0 to 255 bytes.
            var length = bytes[descOffset + 16];

            fields.Add(new Dbase3Field(name, type, offset, length));
            // Offsets accumulate in descriptor order: lengths 10 and 8 give offsets 1 and 11.
            offset += length;
        }

        return fields;
    }

    /// <summary>1-based のレコード番号で、レコード全体（RecordSize バイト）を返す。</summary>
    public ReadOnlyMemory<byte> GetRecord(int recordNo)
    {
        if (recordNo < 1 || recordNo > RecordCount)
            throw new ArgumentOutOfRangeException(nameof(recordNo));

        // For example, with HeaderSize 97 and RecordSize 20, record 3 starts at 97 + 2 * 20 = 137.
        var start = HeaderSize + (recordNo - 1) * RecordSize;
        return _bytes.AsMemory(start, RecordSize);
    }

    /// <summary>レコードからフィールド値のバイト列（パディング込みの固定長）を切り出す。</summary>
    public ReadOnlySpan<byte> GetFieldBytes(ReadOnlySpan<byte> record, Dbase3Field field) =>
        record.Slice(field.Offset, field.Length);
}
