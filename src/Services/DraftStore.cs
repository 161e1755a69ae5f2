using System.Text.Json;
using Burgbote.ViewModels;

namespace Burgbote.Services;

/// <summary>
/// Ein gespeicherter Entwurf einer ausgehenden E-Mail. Nicht in der Datenbank, damit sie
/// einfach zu sichern und zu verschieben sind — eine Datei je Entwurf, dazu der Ordner mit den Anlagen.
/// Bewusst ohne Passwort, damit kein Geheimnis auf der Platte landet.
/// </summary>
public sealed class DraftData
{
    /// <summary>Kennung des Entwurfs; bestimmt die Namen von Datei und Anlagen-Ordner.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Konto, über das gesendet wird.</summary>
    public string AccountId { get; set; } = "";
    public ComposeMode Mode { get; set; }
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string Subject { get; set; } = "";
    public string BodyHtml { get; set; } = "";
    /// <summary>Zitat unter der neuen Nachricht.</summary>
    public string QuoteHtml { get; set; } = "";
    public string? InReplyTo { get; set; }
    public List<string> References { get; set; } = [];
    public List<string> AttachmentFiles { get; set; } = [];

    /// <summary>Wo die Nachricht auf dem Server liegt, falls sie dort gespeichert ist.</summary>
    public string? ServerFolder { get; set; }
    public uint? ServerUid { get; set; }

    public DateTime SavedAt { get; set; } = DateTime.Now;
}

public static class DraftStore
{
    private static string Dir
    {
        get
        {
            var d = Path.Combine(AppPaths.ConfigDir, "drafts");
            // Created on every access so callers never have to check for the folder.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>Ordner für die Anlagen-Kopien eines Entwurfs.</summary>
    public static string AttachmentDir(string id)
    {
        var dir = Path.Combine(Dir, id + "_files");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Save(DraftData d)
    {
        d.SavedAt = DateTime.Now;
        // The file name comes from the Id, so saving the same draft again overwrites its earlier
        // file.
        var path = Path.Combine(Dir, d.Id + ".json");
        var tmp = path + ".tmp";
        // Writing to a temporary file and then moving it over the target keeps the old draft if
        // writing fails partway.
        File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Removes the draft file and its attachment folder; failures are ignored so deleting never
    /// interrupts the caller.
    /// </summary>
    public static void Delete(string id)
    {
        try
        {
            var path = Path.Combine(Dir, id + ".json");
            if (File.Exists(path)) File.Delete(path);
            var files = Path.Combine(Dir, id + "_files");
            if (Directory.Exists(files)) Directory.Delete(files, recursive: true);
        }
        catch
        {
            // nicht entscheidend
        }
    }

    public static List<DraftData> LoadAll()
    {
        var list = new List<DraftData>();
        // Only .json files are read, so a leftover .tmp from an interrupted save is ignored.
        foreach (var path in Directory.GetFiles(Dir, "*.json"))
        {
            try
            {
                var d = JsonSerializer.Deserialize<DraftData>(File.ReadAllText(path));
                if (d != null) list.Add(d);
            }
            catch
            {
                // ein beschädigter Entwurf soll die übrigen nicht verhindern
            }
        }
        // Oldest first, by the time of the last save.
        return list.OrderBy(d => d.SavedAt).ToList();
    }
}
