/*
 * Defines the tunnel_accept message with its JSON form, and the exception for tunnel transport or
 * verification failures.
 */
using System;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// Сообщение tunnel_accept.
/// </summary>
public sealed record RelayTunnelAcceptMessage(
    string TunnelId,
    string EpBase64,
    string NonceBase64,
    string CertBase64,
    string SigBase64)
{
    public string ToJson()
    {
        // The type field is always tunnel_accept, and the other five strings are written unchanged
        // with no format check here.
        var o = J.O(
            ("type", J.S("tunnel_accept")),
            ("tunnelId", J.S(TunnelId)),
            ("ep", J.S(EpBase64)),
            ("nonce", J.S(NonceBase64)),
            ("cert", J.S(CertBase64)),
            ("sig", J.S(SigBase64)));
        return System.Text.Encoding.UTF8.GetString(PadJson.Write(o, true));
    }
}

/// <summary>Отказ транспорта/проверки туннеля.</summary>
public sealed class RelayTunnelException : Exception
{
    public RelayTunnelFailureKind Kind { get; }

    /// <summary>
    /// With no message the text is the kind name alone; with message "x" it is the kind name
    /// followed by ": x".
    /// </summary>
    public RelayTunnelException(RelayTunnelFailureKind kind, string? message = null)
        : base(message == null ? kind.ToString() : $"{kind}: {message}")
    {
        Kind = kind;
    }
}
