/*
 * Writes small dBASE III HDB files in HAMLOG's field layout, so tests control every byte the
 * reader sees. Build lays out the header, one 32-byte descriptor per field, and fixed-width
 * records. Write saves the result under a fixed name, and TempDir gives each test a fresh folder.
 * MemorySecureStore keeps cookie jar entries in a plain dictionary.
 */
using System.Buffers.Binary;
using System.Text;
using CyteLix.Core.Abstractions;

namespace CyteLix.Tests;

/// <summary>One QSO row of a test HDB, in the HDB's own field split (CALLS + IGN, binary DATE/TIME/FLAG).</summary>
public sealed record HdbRow(
    string Calls, string Ign = "", string Date = "24/05/01", string Time = "1230", bool Utc = false,
    string Name = "", string Rmk1 = "", int Flag = 0, bool Deleted = false,
    string His = "599", string My = "599", string Freq = "7.012", string Mode = "CW");

/// <summary>Builds a small "List Tag" HDB (dBASE III) for tests.</summary>
public static class HdbBuilder
{
    /// <summary>
    /// The field widths add up to 158 data bytes. With one leading deletion-flag byte, each record
    /// is 159 bytes.
    /// </summary>
    private static readonly (string Name, int Width)[] Fields =
    [
        ("CALLS", 8), ("IGN", 8), ("DATE", 4), ("TIME", 2), ("HIS", 3), ("MY", 3), ("FREQ", 7), ("MODE", 5),
        ("CODE", 7), ("GL", 6), ("QSL", 3), ("NAME", 12), ("QTH", 28), ("RMK1", 30), ("RMK2", 30), ("FLAG", 2),
    ];

    public static readonly Encoding ShiftJis = CodePagesEncodingProvider.Instance.GetEncoding(932)!;

    public static byte[] Build(IReadOnlyList<HdbRow> rows, bool endMarker = true)
    {
        // A 32-byte header, 16 descriptors of 32 bytes and one terminator make 545 bytes. Three
        // rows plus the end marker give 545 + 3 × 159 + 1 = 1023 bytes.
        var headerSize = 32 + Fields.Length * 32 + 1;
        var recordSize = 1 + Fields.Sum(f => f.Width);
        var bytes = new byte[headerSize + rows.Count * recordSize + (endMarker ? 1 : 0)];
        bytes[0] = 0x03;
        // Header bytes 1 to 3 hold the last-update date as year, month and day, which the reader
        // reports as 2024-05-01.
        bytes[1] = 24; bytes[2] = 5; bytes[3] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)rows.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(8), (ushort)headerSize);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(10), (ushort)recordSize);
        for (var i = 0; i < Fields.Length; i++)
        {
            var d = 32 + i * 32;
            Encoding.ASCII.GetBytes(Fields[i].Name).CopyTo(bytes, d);
            // Every field is declared as character type 'C', even DATE, TIME and FLAG, which hold
            // binary values.
            bytes[d + 11] = (byte)'C';
            bytes[d + 16] = (byte)Fields[i].Width;
        }
        bytes[headerSize - 1] = 0x0D;
        for (var r = 0; r < rows.Count; r++)
        {
            var rec = bytes.AsSpan(headerSize + r * recordSize, recordSize);
            // Records start filled with spaces, so short text is padded and unset fields read as
            // blank.
            rec.Fill((byte)' ');
            var row = rows[r];
            // The first byte of each record is the deletion flag: '*' for deleted, a space for
            // live.
            rec[0] = (byte)(row.Deleted ? '*' : ' ');
            var values = new Dictionary<string, string>
            {
                ["CALLS"] = row.Calls, ["IGN"] = row.Ign, ["HIS"] = row.His, ["MY"] = row.My, ["FREQ"] = row.Freq,
                ["MODE"] = row.Mode, ["NAME"] = row.Name, ["RMK1"] = row.Rmk1,
            };
            var off = 1;
            foreach (var (name, width) in Fields)
            {
                var field = rec.Slice(off, width);
                off += width;
                if (name == "DATE")
                {
                    // "24/05/01" becomes the four bytes 0, 24, 5, 1.
                    var p = row.Date.Split('/').Select(byte.Parse).ToArray();
                    field[0] = 0; field[1] = p[0]; field[2] = p[1]; field[3] = p[2];
                }
                else if (name == "TIME")
                {
                    field[0] = byte.Parse(row.Time[..2]);
                    // The UTC flag sits in the top bit of the minute byte, so "0905" in UTC is
                    // written as 9 and 0x85.
                    field[1] = (byte)(byte.Parse(row.Time[2..]) | (row.Utc ? 0x80 : 0));
                }
                else if (name == "FLAG")
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(field, (ushort)row.Flag);
                }
                else if (values.TryGetValue(name, out var v))
                {
                    // CopyTo throws when the destination is too short, so each value's Shift-JIS
                    // bytes must fit its field width; a kanji takes two bytes.
                    ShiftJis.GetBytes(v).CopyTo(field);
                }
            }
        }
        if (endMarker) bytes[^1] = 0x1A;
        return bytes;
    }

    public static string Write(string dir, IReadOnlyList<HdbRow> rows)
    {
        // The file name is fixed, so a second call in the same folder overwrites the HDB in place.
        // Tests use this to edit a file between syncs.
        var path = Path.Combine(dir, "HAMLOG.hdb");
        File.WriteAllBytes(path, Build(rows));
        return path;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cytelix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>An in-memory ISecureStore for the cookie jar in tests.</summary>
public sealed class MemorySecureStore : ISecureStore
{
    public Dictionary<string, string> Values { get; } = new();
    public void Save(string key, string plaintext) => Values[key] = plaintext;
    public string? Load(string key) => Values.GetValueOrDefault(key);
    public void Delete(string key) => Values.Remove(key);
}
