/*
 * Carries enrolment failures in two forms: a result struct that callers return, and an exception
 * that the record codecs throw. Each form pairs a RelayEnrolmentErrorKind with optional detail
 * text.
 */
using System;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// A success-or-typed-error result; never thrown.
/// </summary>
public readonly struct RelayEnrolmentResult<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public RelayEnrolmentErrorKind? Error { get; }
    public string? ErrorDetail { get; }

    private RelayEnrolmentResult(bool ok, T? value, RelayEnrolmentErrorKind? err, string? detail)
    {
        IsSuccess = ok;
        Value = value;
        Error = err;
        ErrorDetail = detail;
    }

    public static RelayEnrolmentResult<T> Success(T value) =>
        new(true, value, null, null);

    /// <summary>
    /// A failure holds default(T) as Value and a non-null Error, so check IsSuccess before reading
    /// Value.
    /// </summary>
    public static RelayEnrolmentResult<T> Failure(RelayEnrolmentErrorKind err, string? detail = null) =>
        new(false, default, err, detail);
}

/// <summary>
/// An enrolment failure carrying a typed kind, thrown by the record codecs.
/// </summary>
public sealed class RelayEnrolmentException : Exception
{
    public RelayEnrolmentErrorKind Kind { get; }
    public string? Detail { get; }

    /// <summary>
    /// The message joins kind and detail, for example "InvalidOffer: invalid macId", or is just the
    /// kind name when detail is null.
    /// </summary>
    public RelayEnrolmentException(RelayEnrolmentErrorKind kind, string? detail = null)
        : base(detail is null ? kind.ToString() : $"{kind}: {detail}")
    {
        Kind = kind;
        Detail = detail;
    }
}
