/// <summary>
/// HAMLOG.EXE への書込み結果。
/// </summary>
public sealed record HamlogWriteResult(bool Success, int Written, int Skipped, string? Error)
{
    /// <summary>
    /// A success carries counts and no error text.
    /// </summary>
    public static HamlogWriteResult Ok(int written, int skipped) =>
        new(true, written, skipped, null);

    public static HamlogWriteResult Failed(string message) =>
        new(false, 0, 0, $"{{0}}{message}");
}
