/*
 * Keeps one lazily loaded AppSettings instance backed by settings.json, saves it through a
 * temporary file and raises Changed after each save or reload. It also normalizes and matches
 * whitelist entries, which are either full addresses or domains that also cover subdomains. The
 * last two classes hold vacation auto-reply settings and a Sieve server status whose feature flags
 * come from the advertised extensions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Burgbote.Models;

namespace Burgbote.Services;

/// <summary>
/// Persistierte Einstellungen in settings.json im Konfigurationsverzeichnis.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static AppSettings? _current;
    public static string FilePath => Path.Combine(AppPaths.ConfigDir, "settings.json");
    /// <summary>
    /// The first access loads from disk, and later accesses return the same instance, so edits made
    /// through Current are what Save writes.
    /// </summary>
    public static AppSettings Current => _current ??= Load();
    public static event Action? Changed;

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        // A missing file, a read or parse error, or a JSON null all give default settings.
        return new AppSettings();
    }

    public static void Save()
    {
        var json = JsonSerializer.Serialize(Current, Options);
        // Writing to a .tmp file and then moving it over replaces settings.json in one step, so a
        // failed write leaves the previous file in place.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, FilePath, overwrite: true);
        Changed?.Invoke();
    }

    /// <summary>
    /// Replaces the instance, so unsaved changes made through Current are discarded.
    /// </summary>
    public static void Reload() { _current = Load(); Changed?.Invoke(); }

    // ---------------------------------------------------------
    // Whitelist-Matching (E-Mail oder reiner Domain-Eintrag)
    // ---------------------------------------------------------

    /// <summary>Trim + lowercase, ohne Leereinträge und Duplikate, sortiert.</summary>
    public static List<string> Normalize(IEnumerable<string> entries)
        => entries.Select(e => e.Trim().ToLowerInvariant())
                  .Where(e => e.Length > 0)
                  .Distinct()
                  .OrderBy(e => e)
                  .ToList();

    /// <summary>Ein Eintrag "a@b.de" muss exakt passen; ein Eintrag "b.de" passt auch auf "x@b.de"/"x@mail.b.de".</summary>
    public static bool Matches(IEnumerable<string> list, string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        var addr = address.Trim().ToLowerInvariant();
        var domain = addr.LastIndexOf('@') is var at && at >= 0 ? addr[(at + 1)..] : addr;

        foreach (var raw in list)
        {
            var entry = raw.Trim().ToLowerInvariant();
            if (entry.Length == 0) continue;
            // An entry such as "@b.de" falls through to the domain branch.
            if (entry.Contains('@') && !entry.StartsWith('@'))
            {
                if (entry == addr) return true;
            }
            else
            {
                var d = entry.TrimStart('@');
                // Entry "b.de" matches domain "mail.b.de" because of ".b.de", but not "evilb.de",
                // because the dot is required.
                if (domain == d || domain.EndsWith("." + d, StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }
}

public sealed class VacationSettings
{
    public bool    Enabled { get; set; }
    public string  Subject { get; set; } = "Abwesenheitsnotiz";
    public string  Text    { get; set; } = "";
    public int     Days    { get; set; } = 1;
    public DateTime? From  { get; set; }
    public DateTime? Until { get; set; }
}

public sealed class SieveStatus
{
    public string?             ActiveScript { get; set; }
    public List<string>        Scripts      { get; set; } = new();
    public VacationSettings    Settings     { get; set; } = new();
    public HashSet<string>     Extensions   { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Date-range conditions need both extensions to be present.
    /// </summary>
    public bool SupportsDates   => Extensions.Contains("date") && Extensions.Contains("relational");
    public bool SupportsInclude => Extensions.Contains("include");
}
