/*
 * Describes one downloadable update read from JSON: integer version code, display name, download
 * URL, SHA-256 string, size in a long, and release notes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace CyriLin.Services;

public sealed record AvailableUpdate(
    [property: JsonPropertyName("versionCode")] int VersionCode,
    [property: JsonPropertyName("versionName")] string VersionName,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("notes")] string Notes);
