using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalvidor.Desktop;

/// <summary>The folders an automation request may reach: null Folders means no limit. A
/// document with no path (never saved) lies in no folder.</summary>
public sealed class AutoScope
{
    public AutoScope(IEnumerable<string>? folders) =>
        // Each folder ends in a separator, so /data/a admits /data/a/x.pdf but not /data/ab/x.pdf.
        Folders = folders?.Select(f => Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToList();

    public IReadOnlyList<string>? Folders { get; }

    public bool Allows(string? path)
    {
        if (Folders is null) return true;
        if (string.IsNullOrEmpty(path)) return false;
        var full = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return Folders.Any(f => full.StartsWith(f, comparison));
    }

    /// <summary>What the client is told when the shown document lies outside the folders.</summary>
    public string Refusal => "The document shown in ZALVIDOR is not in the folders the assistant may use";
}
