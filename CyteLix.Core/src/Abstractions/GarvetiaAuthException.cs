/*
 * Sealed exception type for authentication errors, built from a message alone or a message with an
 * inner exception.
 */
namespace CyteLix.Core.Abstractions;

/// <summary>認証エラー。</summary>
public sealed class GarvetiaAuthException : Exception
{
    public GarvetiaAuthException(string message) : base(message)
    {
    }

    public GarvetiaAuthException(string message, Exception inner) : base(message, inner)
    {
    }
}
