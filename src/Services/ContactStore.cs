/*
 * Keeps the address book in the SQLite contacts table and serves it to callers from an in-memory
 * list. Reads go through All, which loads every row once, ordered by use count then name, and
 * keeps that list until a write calls Invalidate. Invalidate drops the list and raises Changed, so
 * the next read reloads. Save, Delete, ReplaceAll, RecordUsage and DeleteAutomatic write through a
 * fresh connection from the MailCache. ExportAll and CountAutomatic query the table directly and
 * bypass the cached list. BackupContact carries the columns a backup needs, including last_used
 * and auto, which Contact does not hold.
 */
using Microsoft.Data.Sqlite;
using MimeKit;

namespace Burgbote.Services;

public sealed class Contact
{
    public string Name { get; set; } = "";
    public string Company { get; set; } = "";
    public string Position { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// Row id from the table; 0 marks a contact that has not been stored yet, which makes Save
    /// insert instead of update.
    /// </summary>
    public long Id { get; set; }
    public int UseCount { get; set; }

    /// <summary>Anzeige und Inhalt des Eingabefelds.</summary>
    public string AddressText =>
        string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";

    /// <summary>Anzeige im Vorschlagsfenster: Name, Firma, Position, Adresse.</summary>
    public string Display
    {
        get
        {
            // Company and position are added only when not blank. For example, Name Eva, Company
            // Firma and a blank Position give AddressText, two spaces, a dash, two spaces, then
            // Firma; with both blank only AddressText remains.
            var extra = string.Join(", ", new[] { Company, Position }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return extra.Length > 0 ? $"{AddressText}  –  {extra}" : AddressText;
        }
    }

    public override string ToString() => AddressText;
}

/// <summary>Kontakt als Plain-Object für die JSON-Serialisierung der Sicherung.</summary>
public sealed class BackupContact
{
    public string Name { get; set; } = "";
    public string Company { get; set; } = "";
    public string Position { get; set; } = "";
    public string Email { get; set; } = "";
    public int UseCount { get; set; }
    /// <summary>
    /// Unix seconds, written by Save on insert and by RecordUsage; 0 when the column is NULL.
    /// </summary>
    public long LastUsed { get; set; }
    /// <summary>
    /// True only when the auto column holds exactly 1; ReplaceAll writes it back as 1 or 0.
    /// </summary>
    public bool Auto { get; set; }
}

public sealed class ContactStore
{
    private readonly MailCache _db;
    /// <summary>
    /// Null means not loaded or stale; All fills it again on the next read.
    /// </summary>
    private List<Contact>? _cache;
    public event Action? Changed;

    public ContactStore(MailCache db) => _db = db;

    public IReadOnlyList<Contact> All => _cache ??= Load();

    private List<Contact> Load()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Suggest relies on this order: its Take keeps the most used matches first, with ties
        // broken by name.
        cmd.CommandText =
            "SELECT id, name, company, position, email, use_count FROM contacts " +
            "ORDER BY use_count DESC, name";
        using var rd = cmd.ExecuteReader();
        var list = new List<Contact>();
        while (rd.Read())
            list.Add(new Contact
            {
                Id = rd.GetInt64(0),
                Name = rd.IsDBNull(1) ? "" : rd.GetString(1),
                Company = rd.IsDBNull(2) ? "" : rd.GetString(2),
                Position = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Email = rd.GetString(4),
                UseCount = rd.IsDBNull(5) ? 0 : rd.GetInt32(5)
            });
        return list;
    }

    private void Invalidate()
    {
        _cache = null;
        Changed?.Invoke();
    }

    public bool Save(Contact contact)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        if (contact.Id == 0)
        {
            // A new contact starts with use_count 0, auto 0 and last_used set to now; the trailing
            // SELECT hands the new row id to ExecuteScalar.
            cmd.CommandText =
                "INSERT INTO contacts(name, company, position, email, use_count, last_used, auto)\n" +
                "VALUES($n, $c, $p, $e, 0, $t, 0);\nSELECT last_insert_rowid();";
        }
        else
        {
            // An update leaves use_count and last_used alone and clears auto, so a contact saved
            // here is not removed by DeleteAutomatic; SELECT $id returns the same id to
            // ExecuteScalar.
            cmd.CommandText =
                "UPDATE contacts SET name=$n, company=$c, position=$p, email=$e, auto=0 WHERE id=$id; SELECT $id;";
            cmd.Parameters.AddWithValue("$id", contact.Id);
        }
        // All four fields are stored trimmed, but this Contact instance keeps its untrimmed
        // values; only the reloaded list shows the trimmed ones.
        cmd.Parameters.AddWithValue("$n", contact.Name.Trim());
        cmd.Parameters.AddWithValue("$c", contact.Company.Trim());
        cmd.Parameters.AddWithValue("$p", contact.Position.Trim());
        cmd.Parameters.AddWithValue("$e", contact.Email.Trim());
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        try
        {
            // SQLite returns integers as Int64, so the unboxing cast to long fits the result of
            // both statements.
            contact.Id = (long)cmd.ExecuteScalar()!;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // A constraint violation returns false without invalidating the cache; for a new
            // contact Id then stays 0, so a later Save tries the insert again.
            return false;
        }
        Invalidate();
        return true;
    }

    public void Delete(long id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM contacts WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        Invalidate();
    }

    /// <summary>
    /// Reads the table rather than All, so it also gets last_used and auto; rows come back in no
    /// set order.
    /// </summary>
    public List<BackupContact> ExportAll()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, company, position, email, use_count, last_used, auto FROM contacts";
        using var rd = cmd.ExecuteReader();
        var list = new List<BackupContact>();
        while (rd.Read())
            list.Add(new BackupContact
            {
                Name = rd.IsDBNull(0) ? "" : rd.GetString(0),
                Company = rd.IsDBNull(1) ? "" : rd.GetString(1),
                Position = rd.IsDBNull(2) ? "" : rd.GetString(2),
                Email = rd.GetString(3),
                UseCount = rd.IsDBNull(4) ? 0 : rd.GetInt32(4),
                LastUsed = rd.IsDBNull(5) ? 0 : rd.GetInt64(5),
                Auto = !rd.IsDBNull(6) && rd.GetInt32(6) == 1,
            });
        return list;
    }

    /// <summary>Kontaktliste komplett ersetzen (Import). Doppelte Adressen werden übersprungen.</summary>
    public void ReplaceAll(IEnumerable<BackupContact> contacts)
    {
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        // The delete and every insert share one transaction. If any insert throws, tx is disposed
        // without Commit and rolls back, which leaves the old list in place.
        using (var del = conn.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM contacts"; del.ExecuteNonQuery(); }
        foreach (var c in contacts)
        {
            // Entries with a blank address are dropped before any insert.
            if (string.IsNullOrWhiteSpace(c.Email)) continue;
            using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            // OR IGNORE skips a row that would break a table constraint instead of aborting the
            // import; only the address is trimmed, the other texts go in as given.
            ins.CommandText =
                "INSERT OR IGNORE INTO contacts(name, company, position, email, use_count, last_used, auto)\n" +
                "VALUES($n, $c, $p, $e, $u, $t, $a)";
            ins.Parameters.AddWithValue("$n", c.Name);
            ins.Parameters.AddWithValue("$c", c.Company);
            ins.Parameters.AddWithValue("$p", c.Position);
            ins.Parameters.AddWithValue("$e", c.Email.Trim());
            ins.Parameters.AddWithValue("$u", c.UseCount);
            ins.Parameters.AddWithValue("$t", c.LastUsed);
            ins.Parameters.AddWithValue("$a", c.Auto ? 1 : 0);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
        Invalidate();
    }

    /// <summary>
    /// Searches the cached list ignoring case, so an address that differs from a stored one only in
    /// letter case still finds that contact.
    /// </summary>
    public Contact? FindByEmail(string email) =>
        All.FirstOrDefault(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Zählt je angegebene Adresse eine Verwendung hoch (erhöht so auch die Sortierung in der
    /// Vorschlagsliste). Adressen, die nicht in der Liste stehen, werden zurückgegeben — der Aufrufer
    /// entscheidet, ob er sie automatisch oder auf Wunsch anlegt.
    /// </summary>
    public List<MailboxAddress> RecordUsage(IEnumerable<MailboxAddress> addresses)
    {
        // Collects the addresses whose UPDATE touched no row, each at most once.
        var unknown = new List<MailboxAddress>();
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        foreach (var m in addresses)
        {
            if (string.IsNullOrWhiteSpace(m.Address)) continue;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The match is the SQL comparison on the email column, not FindByEmail; each address
            // gets its own timestamp.
            cmd.CommandText = "UPDATE contacts SET use_count = use_count + 1, last_used = $t WHERE email = $e";
            cmd.Parameters.AddWithValue("$e", m.Address.Trim());
            cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // A repeat of an unknown address is not added again, even in different case. For
            // example, two unknown entries that differ only in case return one address, the first
            // one.
            if (cmd.ExecuteNonQuery() == 0 &&
                unknown.All(u => !string.Equals(u.Address, m.Address, StringComparison.OrdinalIgnoreCase)))
                unknown.Add(m);
        }
        tx.Commit();
        // Invalidates even when no row changed, so Changed fires on every call.
        Invalidate();
        return unknown;
    }

    /// <summary>Alle angegebenen Adressen als Kontakt anlegen (Namen werden übernommen, Firma/Position bleiben leer).</summary>
    public void AddRecipients(IEnumerable<MailboxAddress> addresses)
    {
        // Each address goes through Save as a new contact with Id 0, so each one opens its own
        // connection and raises Changed once. A Save that returns false is passed over, and the
        // loop goes on.
        foreach (var m in addresses)
            Save(new Contact { Name = m.Name ?? "", Email = m.Address.Trim() });
    }

    /// <summary>Wie viele Kontakte automatisch angelegt wurden.</summary>
    public int CountAutomatic()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM contacts WHERE auto = 1";
        // COUNT(*) comes back as a 64-bit integer, hence Convert.ToInt32.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Entfernt alle automatisch angelegten Kontakte.</summary>
    public void DeleteAutomatic()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM contacts WHERE auto = 1";
        cmd.ExecuteNonQuery();
        Invalidate();
    }

    /// <summary>Fundstellen für ein Eingabefeld — Treffer in Adresse, Name oder Unternehmen.</summary>
    public IEnumerable<Contact> Suggest(string part, int max = 10)
    {
        part = part.Trim();
        // Without this check a blank input would match every contact, because Contains with an
        // empty string is true.
        if (part.Length == 0) return [];
        // Position is not searched. The filter runs lazily over the list All holds at this moment,
        // in use-count order, and stops after max matches.
        return All
            .Where(c => c.Email.Contains(part, StringComparison.OrdinalIgnoreCase)
                     || c.Name.Contains(part, StringComparison.OrdinalIgnoreCase)
                     || c.Company.Contains(part, StringComparison.OrdinalIgnoreCase))
            .Take(max);
    }
}
