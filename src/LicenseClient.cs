/*
 * Posts JSON to a licensing service to activate a key for this device, validate an issued token or
 * deactivate it. Each call returns a LicenseApiResult carrying the outcome and the HTTP status.
 * All three calls go through PostAsync, which reports error statuses, null JSON and exceptions as
 * failures instead of throwing. The device fingerprint is a hex-encoded SHA-256 hash of the
 * machine name, OS version, processor count and user name, so it changes if any of these changes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PhraseLooper;

public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public LicenseClient(string baseUrl)
    {
        // Trailing slashes are trimmed so that paths starting with "/" join without doubling.
        _baseUrl = baseUrl.TrimEnd('/');

        var handler = new HttpClientHandler { UseProxy = false };
        _http = new HttpClient(handler);
        // A request that runs past ten seconds throws, and PostAsync reports it as a failure with
        // status 0.
        _http.Timeout = TimeSpan.FromSeconds(10);
    }

    public async Task<LicenseApiResult<ActivateResponse>> ActivateAsync(string licenseKey, string deviceFingerprint)
    {
        var req = new ActivateRequest(licenseKey, deviceFingerprint, "1.0.0");
        return await PostAsync<ActivateRequest, ActivateResponse>("/activate", req);
    }

    public async Task<LicenseApiResult<ValidateResponse>> ValidateAsync(string token, string deviceFingerprint)
    {
        var req = new ValidateRequest(token, deviceFingerprint);
        return await PostAsync<ValidateRequest, ValidateResponse>("/validate", req);
    }

    public async Task<LicenseApiResult<object>> DeactivateAsync(string token, string deviceFingerprint)
    {
        // Deactivation identifies the licence by token and fingerprint and sends the key as null.
        var req = new DeactivateRequest(LicenseKey: null, Token: token, DeviceFingerprint: deviceFingerprint);
        return await PostAsync<DeactivateRequest, object>("/deactivate", req);
    }

    private async Task<LicenseApiResult<TRes>> PostAsync<TReq, TRes>(string path, TReq request)
    {
        try
        {
            var res = await _http.PostAsJsonAsync(_baseUrl + path, request);
            // The body is read before the status check so that an error response's text becomes
            // the failure message; an empty or whitespace body becomes "HTTP" followed by the
            // status code.
            var text = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
                return LicenseApiResult<TRes>.Fail(string.IsNullOrWhiteSpace(text) ? $"HTTP {(int)res.StatusCode}" : text, (int)res.StatusCode);

            // For an object result the body is not parsed: any success status counts, and a
            // placeholder object is returned.
            if (typeof(TRes) == typeof(object))
                return LicenseApiResult<TRes>.Ok((TRes)(object)new object(), (int)res.StatusCode);

            // A JSON literal null yields null and is reported as an invalid response; malformed
            // JSON throws and is caught below.
            var json = await res.Content.ReadFromJsonAsync<TRes>();
            if (json == null)
                return LicenseApiResult<TRes>.Fail("Invalid server response.", (int)res.StatusCode);

            return LicenseApiResult<TRes>.Ok(json, (int)res.StatusCode);
        }
        catch (Exception ex)
        {
            // Status 0 marks a failure that has no usable HTTP status, such as a network error, a
            // timeout or an unreadable body.
            return LicenseApiResult<TRes>.Fail(FlattenException(ex), 0);
        }
    }

    public static string GetDeviceFingerprint()
    {
        var raw = $"{Environment.MachineName}|{Environment.OSVersion}|{Environment.ProcessorCount}|{Environment.UserName}";
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes);
    }

    private static string FlattenException(Exception ex)
    {
        var lines = new List<string>();
        var current = ex;
        while (current != null)
        {
            // Writes one line per exception, outermost first, each giving the type name and
            // message.
            lines.Add(current.GetType().Name + ": " + current.Message);
            current = current.InnerException;
        }

        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// PostAsJsonAsync serialises these with web defaults, so the property names are sent in camel
/// case.
/// </summary>
public record ActivateRequest(string LicenseKey, string DeviceFingerprint, string AppVersion);
/// <summary>
/// Response properties take the service's snake-case field names directly; expires_at is null when
/// the field is absent or null.
/// </summary>
public record ActivateResponse(string token, string license_type, DateTime? expires_at);
public record ValidateRequest(string Token, string DeviceFingerprint);
public record ValidateResponse(string token, string license_type, DateTime? expires_at);
public record DeactivateRequest(string? LicenseKey, string Token, string DeviceFingerprint);
