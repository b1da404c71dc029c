using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Services;

/// <summary>
/// Service for querying defects from the IPS database
/// </summary>
internal sealed class IpsService : IIpsService
{
    private const string DEFAUT_TABLE = "DEFAUT";

    private readonly string _dbPath;
    private readonly string _assetName;
    private readonly SemaphoreSlim _copyLock = new(1, 1);

    public IpsService(string dbPath, string assetName)
    {
        _dbPath = dbPath;
        _assetName = assetName;
    }

    /// <summary>
    /// Retrieves the list of unique defects (ID_DEFAUT) from the DEFAUT table,
    /// optionally filtered by class and/or wood species.
    /// </summary>
    /// <param name="essence">Optional filter on the wood species</param>
    /// <param name="mscr">Optional filter on the defect class</param>
    /// <returns>List of unique defects</returns>
    public async Task<IReadOnlyList<string>> GetDefautsAsync(string? essence = null, string? mscr = null)
    {
        // The database is copied from the app package on first use. The copy step swallows its own
        // errors, so the existence check below decides the outcome.
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        if (!File.Exists(_dbPath))
        {
            return Array.Empty<string>();
        }

        // SQLite calls here are synchronous, so they run off the caller's thread.
        return await Task.Run(() => QueryDefauts(essence, mscr)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the TI_CLASSE (MSCR class) associated with a given defect,
    /// or null if the defect is absent, inexistent, or maps to multiple classes.
    /// </summary>
    /// <param name="defaut">The defect identifier (ID_DEFAUT)</param>
    /// <param name="essence">Optional filter on the wood species</param>
    /// <returns>The unique class for this defect, or null if ambiguous/absent</returns>
    public async Task<string?> GetMscrForDefautAsync(string defaut, string? essence = null)
    {
        // A blank defect returns null without touching the database.
        if (string.IsNullOrWhiteSpace(defaut))
        {
            return null;
        }

        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        if (!File.Exists(_dbPath))
        {
            return null;
        }

        return await Task.Run(() => QueryMscrForDefaut(defaut, essence)).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the packaged asset to _dbPath if the file is absent. Without an asset name it does
    /// nothing.
    /// </summary>
    private async Task EnsureDatabaseReadyAsync()
    {
        if (File.Exists(_dbPath))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_assetName))
        {
            return;
        }

        // One copy at a time: a query waits for the copy under way
        await _copyLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // This is checked again under the lock, because a waiting caller may find the copy
            // already finished.
            if (File.Exists(_dbPath))
            {
                return;
            }

            // Copied beside it, then moved in place: a copy cut short leaves no database at the path
            var tempPath = _dbPath + ".tmp";
            using (var assetStream = await FileSystem.OpenAppPackageFileAsync(_assetName).ConfigureAwait(false))
            using (var fileStream = System.IO.File.Create(tempPath))
            {
                await assetStream.CopyToAsync(fileStream).ConfigureAwait(false);
            }
            // File.Move throws if _dbPath appeared meanwhile. The catch then swallows it and the
            // existing file is used.
            System.IO.File.Move(tempPath, _dbPath);
        }
        catch (Exception)
        {
            // Ignorer les erreurs ici : l'appelant gèrera l'absence de données
        }
        finally
        {
            _copyLock.Release();
        }
    }

    /// <summary>
    /// Blank filters count as absent. Results are distinct, and null or blank IDs are dropped.
    /// </summary>
    private IReadOnlyList<string> QueryDefauts(string? essence, string? mscr)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        connection.Open();

        var hasEssenceFilter = !string.IsNullOrWhiteSpace(essence);
        var hasMscrFilter = !string.IsNullOrWhiteSpace(mscr);
        
        var sql = hasEssenceFilter && hasMscrFilter
            ? "SELECT DISTINCT ID_DEFAUT FROM DEFAUT WHERE ESSENCE = @essence AND TI_CLASSE = @mscr"
            : hasEssenceFilter
                ? "SELECT DISTINCT ID_DEFAUT FROM DEFAUT WHERE ESSENCE = @essence"
                : hasMscrFilter
                    ? "SELECT DISTINCT ID_DEFAUT FROM DEFAUT WHERE TI_CLASSE = @mscr"
                    : "SELECT DISTINCT ID_DEFAUT FROM DEFAUT";

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        if (hasEssenceFilter)
        {
            command.Parameters.AddWithValue("@essence", essence);
        }

        if (hasMscrFilter)
        {
            command.Parameters.AddWithValue("@mscr", mscr);
        }

        var defauts = new List<string>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                var defaut = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(defaut))
                {
                    defauts.Add(defaut);
                }
            }
        }

        return defauts.AsReadOnly();
    }

    /// <summary>
    /// Returns null when the defect has no class or more than one. For example, a defect listed
    /// under both class A and class B yields null.
    /// </summary>
    private string? QueryMscrForDefaut(string defaut, string? essence)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        connection.Open();

        var hasEssenceFilter = !string.IsNullOrWhiteSpace(essence);

        var sql = hasEssenceFilter
            ? "SELECT DISTINCT TI_CLASSE FROM DEFAUT WHERE ID_DEFAUT = @defaut AND ESSENCE = @essence AND TI_CLASSE IS NOT NULL"
            : "SELECT DISTINCT TI_CLASSE FROM DEFAUT WHERE ID_DEFAUT = @defaut AND TI_CLASSE IS NOT NULL";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@defaut", defaut);

        if (hasEssenceFilter)
        {
            command.Parameters.AddWithValue("@essence", essence);
        }

        var classes = new List<string>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                var mscr = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(mscr))
                {
                    classes.Add(mscr);
                }
            }
        }

        // Strict mapping: retourner uniquement si une classe unique existe
        return classes.Count == 1 ? classes[0] : null;
    }
}
