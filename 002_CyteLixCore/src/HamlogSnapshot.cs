using CyteLix.Core.Models;

/// <summary>
/// 存在するレコードと、元バイト列。
/// </summary>
public sealed record HamlogSnapshot(
    IReadOnlyDictionary<string, HamlogRecord> Records,
    byte[] RawHdbBytes);
