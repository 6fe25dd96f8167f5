/*
 * Holds the "Hamlog" section name and the HDB path, which stays empty until configured.
 */
namespace CyteLix.Infrastructure.Hamlog
{
    /// <summary>HAMLOG 連携の設定値(appsettings.json の "Hamlog" セクション)。</summary>
    public sealed class HamlogOptions
    {
        public const string SectionName = "Hamlog";

        public string HdbPath { get; set; } = string.Empty;
    }
}
