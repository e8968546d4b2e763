using System.Text.Json.Serialization;
namespace ScamCheckPro;

/// <summary>
/// Update manifest pointer schema (manifest.json on the update server):
/// {
///   "appVersion":     "1.5.1",
///   "packageUrl":     "https://updates.example/releases/ScamCheckPro-1.5.1.zip",
///   "packageSha256":  "&lt;hex sha-256 of the package&gt;",
///   "configUrl":      "https://updates.example/releases/config.json",
///   "rulesUrl":       "https://updates.example/releases/scam-rules.json",
///   "notes":          "..."
/// }
/// All of configUrl/rulesUrl/packageUrl are optional.
/// </summary>
internal sealed class UpdateManifest
{
    /// <summary>
    /// Every property defaults to "" rather than null. A field missing from the JSON therefore
    /// reads as blank, and the IsNullOrWhiteSpace checks treat it as absent.
    /// </summary>
    public string AppVersion { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    /// <summary>
    /// Blank means no package is installed. Likewise a blank ConfigSha256 or RulesSha256 means that
    /// file isn't applied.
    /// </summary>
    public string PackageSha256 { get; set; } = "";
    public string ConfigUrl { get; set; } = "";
    public string RulesUrl { get; set; } = "";
    /// <summary>SHA-256 of the published config.json (inside the signed manifest).</summary>
    public string ConfigSha256 { get; set; } = "";
    /// <summary>SHA-256 of the published scam-rules.json (inside the signed manifest).</summary>
    public string RulesSha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}
