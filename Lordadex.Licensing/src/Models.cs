/*
 * Defines small immutable data shapes for licensing: a stored installation ID, a base64
 * protected-data envelope, the outcome of a call-home verification, and an exception for transient
 * call-home failures.
 */
using System;
using System.Text.Json.Serialization;

namespace Lordadex.Licensing;

public sealed record InstallationIdState(string InstallationId);

public sealed record ProtectedStateEnvelope(string ProtectedDataBase64);

public sealed record LicenseCallHomeVerifyResult(bool IsSuccess, bool IsRejected, LicenseCallHomeVerifyResponse? Response)
{
    /// <summary>
    /// Each factory sets exactly one of IsSuccess and IsRejected; a result with both false can only
    /// come from calling the constructor directly.
    /// </summary>
    public static LicenseCallHomeVerifyResult Success(LicenseCallHomeVerifyResponse response) => new(true, false, response);
    public static LicenseCallHomeVerifyResult Rejected(LicenseCallHomeVerifyResponse response) => new(false, true, response);
}

public sealed class LicenseCallHomeTransientException : Exception
{
    public LicenseCallHomeTransientException(string message) : base(message) { }
    public LicenseCallHomeTransientException(string message, Exception innerException) : base(message, innerException) { }
}
