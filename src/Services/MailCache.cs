using Microsoft.Data.Sqlite;

namespace Burgbote.Services;

/// <summary>
/// Die SQLite-Datenbank im Konfigurationsordner; legt beim ersten Öffnen fehlende Tabellen an.
/// </summary>
public sealed class MailCache
{
    private readonly string _connectionString;

    public MailCache()
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(AppPaths.ConfigDir, "mail.db")
        }.ToString();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The UNIQUE address is what lets ContactStore.Save report a duplicate (SQLITE_CONSTRAINT).
        cmd.CommandText =
            "CREATE TABLE IF NOT EXISTS contacts(id INTEGER PRIMARY KEY, name TEXT, company TEXT, position TEXT, " +
            "email TEXT NOT NULL UNIQUE, use_count INTEGER NOT NULL DEFAULT 0, last_used INTEGER, auto INTEGER NOT NULL DEFAULT 0)";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Eine geöffnete Verbindung; der Aufrufer gibt sie wieder frei.</summary>
    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
