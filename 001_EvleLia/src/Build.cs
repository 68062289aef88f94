/*
 * Turns one parsed JSON object into a Build. It lowercases the edition and the hash, and the
 * edition defaults to full. It returns null for null input and for any entry that lacks a
 * parseable version, a URL, a positive size or a 64-digit hex SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal sealed class Build
{
    public string Version;
    public string Url;
    public string Sha;
    public long Size;
    public bool Mandatory;
    public string Notes = "";
    public string Edition = "full";
    public Build Bridge;

    public static Build From(Dictionary<string, object> d)
    {
        if (d == null) return null;
        Build b = new Build();
        string edition = J.S(d, "edition");
        b.Edition = string.IsNullOrEmpty(edition) ? "full" : edition.Trim().ToLowerInvariant();
        b.Version = J.S(d, "version");
        b.Url = J.S(d, "url");
        // The hash is trimmed and lowercased before the regex check, so an uppercase hash from the
        // server still passes.
        b.Sha = (J.S(d, "sha256") ?? "").Trim().ToLowerInvariant();
        b.Size = J.L(d, "file_size", 0);
        b.Mandatory = J.B(d, "mandatory");
        string notes = J.S(d, "notes") ?? "";
        b.Notes = notes.Length > 300 ? notes.Substring(0, 300) : notes;
        if (Util.Ver(b.Version) == null || string.IsNullOrEmpty(b.Url) || b.Size <= 0 ||
            !Regex.IsMatch(b.Sha, "^[0-9a-f]{64}$")) return null;
        return b;
    }
}
