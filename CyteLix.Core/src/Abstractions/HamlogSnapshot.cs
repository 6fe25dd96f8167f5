/*
 * Pairs the hamlog records read from the DB with an optional last-updated date, which may be null.
 */
using CyteLix.Core.Models;

namespace CyteLix.Core.Abstractions;

/// <summary>hamlog DBの内容（内部表現）と最終更新日（規約4.6.1）。</summary>
public sealed class HamlogSnapshot
{
    public required IReadOnlyList<HamlogRecord> Records { get; init; }
    public DateOnly? LastUpdated { get; init; }
}
