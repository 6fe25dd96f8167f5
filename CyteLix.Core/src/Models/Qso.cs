/*
 * Mutable model holding the other station's callsign in raw and base forms, plus time, frequency,
 * mode, remark fields and flags.
 */
namespace CyteLix.Core.Models;

public sealed class Qso
{
    /// <summary>
    /// Id and ImportSeqNo are nullable, so an instance can exist before either one is assigned.
    /// </summary>
    public string? Id { get; set; }
    public long? ImportSeqNo { get; set; }
    public required string TheirCallsignRaw { get; set; }
    public required string TheirCallsignBase { get; set; }
    public DateTimeOffset QsoAt { get; set; }
    /// <summary>
    /// The UTC flag is a separate field, so it is not taken from the offset stored in QsoAt.
    /// </summary>
    public bool QsoTimeIsUtc { get; set; }
    public decimal FreqMhz { get; set; }
    public required string Mode { get; set; }
    public string? RstSent { get; set; }
    public string? RstRcvd { get; set; }
    public string? Name { get; set; }
    public string? Qth { get; set; }
    public string? JccJcg { get; set; }
    public string? Gl { get; set; }
    public string? RemarksPrint { get; set; }
    public string? RemarksPrivate { get; set; }
    public bool IsDx { get; set; }
    public bool IsCq { get; set; }
    public bool Mark1 { get; set; }
    public bool Mark2 { get; set; }
    /// <summary>
    /// Both timestamps can be null, and nothing in this class sets them.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}
