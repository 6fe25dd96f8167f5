namespace CyteLix.Infrastructure.Garvetia;

/// <summary>Garvetia Backend API 設定。</summary>
public sealed class GarvetiaOptions
{
    public const string SectionName = "Garvetia";

    /// <summary>API の基底 URL。末尾スラッシュ付き (相対 URL "api/..." を解決するため)。</summary>
    public string BaseUrl { get; set; } = string.Empty;
}
