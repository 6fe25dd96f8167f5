namespace CyteLix.Core.Models;

/// <summary>
/// バックエンドが返す局の情報。
/// </summary>
public sealed class Callsign
{
    /// <summary>識別子</summary>
    public required string Id { get; set; }

    /// <summary>呼出符号</summary>
    public required string Call { get; set; }

    /// <summary>QSLチェック文字対応（<c>qsl_char_mappings</c>）。レスポンスに含まれるとは限らない</summary>
    public QslCharMappings? QslCharMappings { get; set; }
}
