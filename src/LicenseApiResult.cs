/*
 * The outcome of one licensing call: Success with the parsed Value, or a failure with a Message.
 * StatusCode is the HTTP status, or 0 when no response arrived (network error, timeout).
 */
namespace PhraseLooper;

public sealed class LicenseApiResult<T>
{
    public bool Success { get; }
    public T? Value { get; }
    public string Message { get; }
    public int StatusCode { get; }

    private LicenseApiResult(bool success, T? value, string message, int statusCode)
    {
        Success = success;
        Value = value;
        Message = message;
        StatusCode = statusCode;
    }

    public static LicenseApiResult<T> Ok(T value, int statusCode) => new(true, value, "", statusCode);

    public static LicenseApiResult<T> Fail(string message, int statusCode) => new(false, default, message, statusCode);
}
