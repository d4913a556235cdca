/*
 * Masks secrets in text before it is logged or shown. Redact applies four regex replacements in a
 * fixed order: PEM private key blocks, key/value secrets, GitHub token shapes, and user:password
 * in http(s) URLs. It then replaces the user profile path with %USERPROFILE%. Null input becomes
 * an empty string.
 */
using System.Text.RegularExpressions;

namespace LanraLin.Launcher.Core.Logging;

public static partial class Redactor
{
    // The profile folder is public identification on the local machine;
    // the invariant is never printing passwords, tokens or full URLs.
    private static readonly string UserProfile =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// $1 keeps the key and separator and only the value is masked, e.g. password=hunter2 becomes
    /// password=***; a quoted value is masked up to its closing quote.
    /// </summary>
    [GeneratedRegex("(?i)(\"?(password|passwd|pwd|password_enc|token|secret|apikey|api_key|authorization)\"?\\s*[:=]\\s*)(\"[^\"]*\"|[^\\s,;}]+)")]
    private static partial Regex KeyValueSecret();

    [GeneratedRegex("(?i)\\b(gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,})\\b")]
    private static partial Regex GitHubToken();

    [GeneratedRegex("-----BEGIN [A-Z ]*PRIVATE KEY-----[\\s\\S]*?-----END [A-Z ]*PRIVATE KEY-----")]
    private static partial Regex PrivateKey();

    [GeneratedRegex("(?i)(https?://)[^/\\s:@]+:[^/\\s@]+@")]
    private static partial Regex UrlCredentials();

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // The whole block, from BEGIN to END, is replaced across lines by the lazy match.
        var value = PrivateKey().Replace(text, "[CLAVE PRIVADA OMITIDA]");
        value = KeyValueSecret().Replace(value, "$1***");
        value = GitHubToken().Replace(value, "***");
        value = UrlCredentials().Replace(value, "$1***@");
        // Skipped for a profile folder of three characters or fewer, such as a bare root like C:\.
        if (UserProfile.Length > 3)
            value = value.Replace(UserProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        return value;
    }
}
