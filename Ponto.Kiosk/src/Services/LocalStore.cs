/*
 * Stores the kiosk's offline data in a SQLite database under the common application data folder,
 * with one directory per company. The data covers fingerprint templates with employee schedules,
 * clock-in records waiting to be sent, and per-record retry times. The constructor moves a
 * database left in the root folder into the company folder, creates missing tables and columns,
 * and encrypts any photos still in plain text, so later methods can assume the current schema.
 * Each public method opens its own connection inside one shared lock. Records enter through
 * AddPending, are read by GetPending or GetUnsynced, may be deferred with MarkRetryable, and
 * finish with MarkSynced and PurgeSynced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ponto.Shared;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Ponto.Kiosk.Services;

public sealed class LocalStore
{
    private readonly string _connectionString;
    // Serializa o acesso ao SQLite entre as threads do app.
    private readonly object _lock = new();

    /// <summary>
    /// The file moves run before any connection is opened, so SQLite opens the moved files; the
    /// schema steps then run in order.
    /// </summary>
    public LocalStore(Guid companyId)
    {
        // Apesar do nome historico em ProgramData, registro, batidas e templates pertencem a empresa informada.
        var rootDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PontoKiosk");
        // The N format is 32 hex digits with no hyphens, giving one folder per company id.
        var companyDirectory = Path.Combine(rootDirectory, companyId.ToString("N"));
        Directory.CreateDirectory(companyDirectory);

        var dbPath = Path.Combine(companyDirectory, "local.db");
        var previousDatabasePath = Path.Combine(rootDirectory, "local.db");
        // O banco antigo ainda pode guardar batidas pendentes do totem. Os temporarios da
        // instancia anterior tambem sao movidos junto.
        if (!File.Exists(dbPath) && File.Exists(previousDatabasePath))
        {
            // This runs only when this company has no database yet, so the first company
            // constructed after the move takes over the root database and its pending records.
            File.Move(previousDatabasePath, dbPath);
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var previousTemporaryPath = previousDatabasePath + suffix;
                if (File.Exists(previousTemporaryPath))
                {
                    // Keeping the WAL file beside its database keeps writes that were not yet
                    // checkpointed into the main file.
                    File.Move(previousTemporaryPath, dbPath + suffix);
                }
            }
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
        }.ToString();

        // No-op nas criacoes seguintes: CREATE usa IF NOT EXISTS e a coluna e checada explicitamente.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS templates(
                employee_id TEXT NOT NULL, employee_name TEXT NOT NULL, template BLOB NOT NULL,
                registration TEXT NOT NULL DEFAULT '', role TEXT, work_start TEXT NOT NULL DEFAULT '',
                work_end TEXT NOT NULL DEFAULT '', break_minutes INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS pending(
                client_id TEXT PRIMARY KEY, employee_id TEXT NOT NULL, employee_name TEXT NOT NULL,
                timestamp_utc TEXT NOT NULL, photo BLOB, synced INTEGER NOT NULL DEFAULT 0,
                photo_encrypted INTEGER NOT NULL DEFAULT 0);
            """;
        command.ExecuteNonQuery();
        // Deferred sends sit in a table of their own, so databases of older versions need no new column.
        command.CommandText = "CREATE TABLE IF NOT EXISTS retry(client_id TEXT PRIMARY KEY, due_utc TEXT NOT NULL)";
        command.ExecuteNonQuery();
        // These steps must follow the CREATE statements: on an older database CREATE IF NOT EXISTS
        // leaves the old table as it is, and only these calls add the newer columns.
        EnsureTemplateColumns(connection);
        EnsurePendingPhotoEncryption(connection);
    }

    private SqliteConnection Open()
    {
        // Each call gets a new connection that the caller disposes through using.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public void ReplaceTemplates(IEnumerable<TemplateDto> list)
    {
        lock (_lock)
        {
            using var connection = Open();
            // The delete and all inserts share one transaction. If any insert throws, for example
            // on invalid Base64, the transaction is disposed without commit and the previous
            // templates remain.
            using var tx = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // An empty list leaves the table empty after the commit.
                cmd.CommandText = "DELETE FROM templates";
                cmd.ExecuteNonQuery();
            }

            foreach (var item in list)
            {
                using var cmd = connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO templates
                    (employee_id,employee_name,template,registration,role,work_start,work_end,break_minutes)
                    VALUES($id,$name,$tpl,$registration,$role,$start,$end,$break)
                    """;
                cmd.Parameters.AddWithValue("$id", item.EmployeeId.ToString());
                cmd.Parameters.AddWithValue("$name", item.EmployeeName);
                var raw = Convert.FromBase64String(item.TemplateBase64);
                // Templates use the machine key, unlike the credentials, so any user on this
                // computer can match fingerprints, but the database cannot be read on another machine.
                cmd.Parameters.AddWithValue("$tpl", ProtectedData.Protect(raw, null, DataProtectionScope.LocalMachine));
                // Missing registration and work times become empty strings to satisfy NOT NULL;
                // only role is stored as NULL.
                cmd.Parameters.AddWithValue("$registration", item.Registration ?? "");
                cmd.Parameters.AddWithValue("$role", (object?)item.Role ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$start", item.WorkStart ?? "");
                cmd.Parameters.AddWithValue("$end", item.WorkEnd ?? "");
                cmd.Parameters.AddWithValue("$break", item.BreakMinutes);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    public IReadOnlyList<LocalTemplate> GetTemplates()
    {
        lock (_lock)
        {
            var list = new List<LocalTemplate>();
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                SELECT employee_id, employee_name, template, registration, role,
                work_start, work_end, break_minutes FROM templates
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The blob is read by name, but every other field is read by position, so the
                // SELECT column order must match these indices. Unprotect throws if the database
                // was copied from another computer.
                var raw = ProtectedData.Unprotect((byte[])r["template"], null, DataProtectionScope.LocalMachine);
                list.Add(new LocalTemplate(
                    Guid.Parse(r.GetString(0)),
                    r.GetString(1),
                    r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetString(5),
                    r.GetString(6),
                    r.GetInt32(7),
                    raw));
            }

            return list;
        }
    }

    /// <summary>
    /// Adds, one at a time, any of the five newer template columns that an older table lacks.
    /// Existing columns are skipped, so repeated runs change nothing.
    /// </summary>
    private static void EnsureTemplateColumns(SqliteConnection connection)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(templates)";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column 1 of table_info holds the column name; matching ignores case.
                columns.Add(reader.GetString(1));
            }
        }

        (string Name, string Definition)[] additions =
        [
            ("registration", "TEXT NOT NULL DEFAULT ''"),
            ("role", "TEXT"),
            ("work_start", "TEXT NOT NULL DEFAULT ''"),
            ("work_end", "TEXT NOT NULL DEFAULT ''"),
            ("break_minutes", "INTEGER NOT NULL DEFAULT 0"),
        ];

        foreach (var (name, definition) in additions)
        {
            if (columns.Contains(name))
            {
                continue;
            }

            using var alter = connection.CreateCommand();
            // Names and definitions come only from the fixed array above, because SQLite cannot
            // bind parameters for column names in ALTER TABLE.
            alter.CommandText = "ALTER TABLE templates ADD COLUMN " + name + " " + definition;
            alter.ExecuteNonQuery();
        }
    }

    public void AddPending(PendingEntry e)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // client_id is the primary key, so adding the same record twice throws instead of
            // storing a duplicate.
            cmd.CommandText = """
                INSERT INTO pending
                (client_id,employee_id,employee_name,timestamp_utc,photo,photo_encrypted)
                VALUES($c,$e,$n,$t,$p,$encrypted)
                """;
            cmd.Parameters.AddWithValue("$c", e.ClientId.ToString());
            cmd.Parameters.AddWithValue("$e", e.EmployeeId.ToString());
            cmd.Parameters.AddWithValue("$n", e.EmployeeName);
            // This is the round-trip format. For UTC values these strings sort in time order,
            // which GetUnsynced's ORDER BY, LastEntryUtc's MAX and PurgeSynced's comparison rely
            // on.
            cmd.Parameters.AddWithValue("$t", e.TimestampUtc.ToString("o"));
            cmd.Parameters.AddWithValue("$p", e.Photo != null
                ? ProtectedData.Protect(e.Photo, null, DataProtectionScope.LocalMachine)
                : DBNull.Value);
            // 1 = foto protegida com a chave da maquina.
            cmd.Parameters.AddWithValue("$encrypted", e.Photo != null ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    public List<PendingEntry> GetUnsynced(int limit)
    {
        lock (_lock)
        {
            var list = new List<PendingEntry>();
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                SELECT client_id,employee_id,employee_name,timestamp_utc,photo,photo_encrypted
                FROM pending WHERE synced=0 ORDER BY timestamp_utc LIMIT $l
                """;
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A photo is decrypted only when its row's flag marks it as protected; a NULL
                // photo stays null.
                byte[]? photo = r.IsDBNull(4) ? null : (byte[])r["photo"];
                if (photo != null && r.GetInt32(5) != 0)
                {
                    photo = ProtectedData.Unprotect(photo, null, DataProtectionScope.LocalMachine);
                }

                // RoundtripKind keeps the kind encoded in the stored string, for example UTC for
                // values written from UTC times.
                list.Add(new PendingEntry(
                    Guid.Parse(r.GetString(0)),
                    Guid.Parse(r.GetString(1)),
                    r.GetString(2),
                    DateTime.Parse(r.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    photo));
            }

            return list;
        }
    }

    /// <summary>Unsynced entries, oldest first, leaving out those deferred past nowUtc.</summary>
    public List<PendingEntry> GetPending(DateTime nowUtc)
    {
        lock (_lock)
        {
            // Only retry rows due strictly after nowUtc are excluded; an entry whose due time
            // equals nowUtc is returned.
            var deferred = new HashSet<Guid>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT client_id FROM retry WHERE due_utc > $now";
                cmd.Parameters.AddWithValue("$now", nowUtc.ToString("o"));
                using var r = cmd.ExecuteReader();
                while (r.Read()) deferred.Add(Guid.Parse(r.GetString(0)));
            }

            // GetUnsynced takes the same lock again on this thread, which C# lock allows.
            // int.MaxValue effectively removes the row limit.
            return GetUnsynced(int.MaxValue).Where(e => !deferred.Contains(e.ClientId)).ToList();
        }
    }

    /// <summary>Defers an entry's next send until dueUtc.</summary>
    public void MarkRetryable(Guid clientId, DateTime dueUtc)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // OR REPLACE keeps a single row per record, so a later call overwrites the due time
            // whether it is earlier or later.
            cmd.CommandText = "INSERT OR REPLACE INTO retry(client_id,due_utc) VALUES($c,$d)";
            cmd.Parameters.AddWithValue("$c", clientId.ToString());
            cmd.Parameters.AddWithValue("$d", dueUtc.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Brings the pending table to the encrypted-photo format: it adds the flag column when it is
    /// missing, then protects every plain photo with the machine key.
    /// </summary>
    private static void EnsurePendingPhotoEncryption(SqliteConnection connection)
    {
        var hasColumn = false;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(pending)";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                hasColumn |= string.Equals(reader.GetString(1), "photo_encrypted", StringComparison.OrdinalIgnoreCase);
            }
        }

        if (!hasColumn)
        {
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE pending ADD COLUMN photo_encrypted INTEGER NOT NULL DEFAULT 0";
            alter.ExecuteNonQuery();
        }

        // Rows are all collected before any update so the reader is closed first. The transaction
        // makes the conversion all-or-nothing.
        using var tx = connection.BeginTransaction();
        var unencrypted = new List<(string ClientId, byte[] Photo)>();
        using (var select = connection.CreateCommand())
        {
            select.Transaction = tx;
            // After one successful run no rows match, so later constructions update nothing.
            select.CommandText = "SELECT client_id, photo FROM pending WHERE photo IS NOT NULL AND photo_encrypted = 0";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                unencrypted.Add((reader.GetString(0), (byte[])reader["photo"]));
            }
        }

        foreach (var (clientId, plainPhoto) in unencrypted)
        {
            using var update = connection.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE pending SET photo = $photo, photo_encrypted = 1 WHERE client_id = $clientId";
            update.Parameters.AddWithValue(
                "$photo",
                ProtectedData.Protect(plainPhoto, null, DataProtectionScope.LocalMachine));
            update.Parameters.AddWithValue("$clientId", clientId);
            update.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public void MarkSynced(Guid clientId)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // The photo is dropped once the record is sent, but the row stays, so LastEntryUtc
            // still sees it until PurgeSynced removes it. An unknown id updates no rows and raises
            // no error.
            cmd.CommandText = "UPDATE pending SET synced=1, photo=NULL WHERE client_id=$c";
            cmd.Parameters.AddWithValue("$c", clientId.ToString());
            cmd.ExecuteNonQuery();
        }
    }

    public int PendingCount()
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Counts every unsynced record, including records deferred by MarkRetryable.
            cmd.CommandText = "SELECT COUNT(*) FROM pending WHERE synced=0";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    public DateTime? LastEntryUtc(Guid employeeId)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Synced rows are included. With no rows MAX yields NULL, which is not a string, so
            // the method returns null.
            cmd.CommandText = "SELECT MAX(timestamp_utc) FROM pending WHERE employee_id=$e";
            cmd.Parameters.AddWithValue("$e", employeeId.ToString());
            return cmd.ExecuteScalar() is string s
                ? DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind)
                : null;
        }
    }

    public void PurgeSynced(int olderThanDays)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM pending WHERE synced=1 AND timestamp_utc < $d";
            // Example: an olderThanDays of 30 deletes synced records stamped more than 30 days
            // before now. Unsynced records are never deleted here.
            cmd.Parameters.AddWithValue("$d", DateTime.UtcNow.AddDays(-olderThanDays).ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }
}

/// <summary>
/// Template holds the decrypted fingerprint bytes produced by GetTemplates.
/// </summary>
public sealed record LocalTemplate(
    Guid EmployeeId,
    string Name,
    string Registration,
    string? Role,
    string WorkStart,
    string WorkEnd,
    int BreakMinutes,
    byte[] Template);
