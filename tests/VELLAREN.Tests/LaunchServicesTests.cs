/*
 * Unit tests for services used at launch, each test in a fresh temp folder that Dispose deletes.
 * They cover PreferencesManager loading and repairing preferences.json, the crash flag
 * CrashManager keeps across instances, and the rows MetricsClient writes. They also cover
 * MetricsAgent posting unsent rows to a LocalHttpServer and CrashManager uploading zipped logs.
 * Results are checked through DatabaseUtils.GetUnsentRows and through the requests the local
 * server recorded.
 */
using System.IO.Compression;
using System.Text;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Models;
using VELLAREN.Core.Preferences;
using Xunit;

namespace VELLAREN.Tests;

/// <summary>
/// Preferences store, crash flag, metrics database, metrics agent and log upload, each in a temp folder.
/// </summary>
public class LaunchServicesTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("launch-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Load problems are raised through the event, not thrown. The handler is attached for this one
    /// call and then removed, so later loads on the same manager don't add to the returned list.
    /// </summary>
    private List<Exception> LoadPreferences(PreferencesManager manager)
    {
        var raised = new List<Exception>();
        EventHandler<ExceptionEventArgs> handler = (_, e) => raised.Add(e.EventException);
        manager.FileIOExceptionOrUnsupportedPrefSchemaVersionDetected += handler;
        manager.LoadPreferencesStoreAndCheckPreferencesSchemaVersion();
        manager.FileIOExceptionOrUnsupportedPrefSchemaVersionDetected -= handler;
        return raised;
    }

    [Fact]
    public void Preferences_MissingFileIsCreatedAndLoadsCleanly()
    {
        // With no file, the first load writes one with SchemaVersion 1, and a second manager then
        // loads it without errors.
        Assert.Empty(LoadPreferences(new PreferencesManager(dir)));
        Assert.Contains("\"SchemaVersion\":1", File.ReadAllText(Path.Combine(dir, "preferences.json")));
        Assert.Empty(LoadPreferences(new PreferencesManager(dir)));
    }

    [Fact]
    public void Preferences_CorruptFileRaisesLoadErrorAndResetRepairsIt()
    {
        var file = Path.Combine(dir, "preferences.json");
        // Invalid JSON and valid JSON with no schema version both count as load errors. The reset
        // writes a file that a new manager loads cleanly.
        foreach (var corrupt in new[] { "{not json", "{}" })
        {
            File.WriteAllText(file, corrupt);
            var manager = new PreferencesManager(dir);
            Assert.IsType<LoadPreferencesFromFileException>(Assert.Single(LoadPreferences(manager)));
            manager.ResetPreferencesStore();
            Assert.Empty(LoadPreferences(new PreferencesManager(dir)));
        }
    }

    [Fact]
    public void Preferences_NewerSchemaRaisesUnsupportedAndKeepsTheFile()
    {
        var file = Path.Combine(dir, "preferences.json");
        File.WriteAllText(file, "{\"SchemaVersion\":99}");
        Assert.IsType<UnsupportedPreferencesSchemaVersionException>(Assert.Single(LoadPreferences(new PreferencesManager(dir))));
        // The newer file is left exactly as it was.
        Assert.Equal("{\"SchemaVersion\":99}", File.ReadAllText(file));
    }

    [Fact]
    public void Preferences_UnwritableFolderRaisesAndThrowsSaveErrorWithThePath()
    {
        // A regular file stands in for the folder, so writing preferences.json under it fails.
        // Load raises a save error with the intended path, while reset throws instead.
        var notAFolder = Path.Combine(dir, "file");
        File.WriteAllText(notAFolder, "");
        var manager = new PreferencesManager(notAFolder);
        var raised = Assert.IsType<SavePreferencesToFileException>(Assert.Single(LoadPreferences(manager)));
        Assert.Equal(Path.Combine(notAFolder, "preferences.json"), raised.FilePath);
        Assert.Throws<SavePreferencesToFileException>(manager.ResetPreferencesStore);
    }

    [Fact]
    public void CrashFlag_KeptAcrossLaunchesUntilReset()
    {
        var client = new MetricsClient(Path.Combine(dir, "metrics.db"));
        // Three managers over one folder act as three launches. A crash recorded in the first is
        // seen by the second, and after the second resets it the third sees none.
        var first = new CrashManager(client, dir, dir, "http://127.0.0.1:9");
        Assert.False(first.ApplicationCrashDetected());
        first.RecordNoCrashMetric();
        first.RecordCrashMetric(new InvalidOperationException("boom"));

        var nextLaunch = new CrashManager(client, dir, dir, "http://127.0.0.1:9");
        Assert.True(nextLaunch.ApplicationCrashDetected());
        nextLaunch.ResetCrashOccurredValue();
        Assert.False(new CrashManager(client, dir, dir, "http://127.0.0.1:9").ApplicationCrashDetected());

        // The metrics rows hold 0 for no crash and then 1 for the crash; the exception message
        // goes to an analytics row.
        Assert.Equal(new long[] { 0, 1 }, DatabaseUtils.GetUnsentRows(client.DatabaseFilePath, DatabaseUtils.MetricsTable).Select(r => r.Value));
        Assert.Contains("boom", Assert.Single(DatabaseUtils.GetUnsentRows(client.DatabaseFilePath, DatabaseUtils.AnalyticsTable)).Info);
    }

    [Fact]
    public void Metrics_RowsKeepTheirValuesAsGiven()
    {
        // The database goes in a subfolder that does not exist yet.
        var client = new MetricsClient(Path.Combine(dir, "sub", "metrics.db"));
        // Quotes and SQL text must be stored and read back unchanged.
        const string quoted = "it's \"quoted\"'); DROP TABLE metrics;--";
        client.RecordMetric("PROFILE_CREATE_ERROR", 0);
        client.RecordMetric("ROUTE", 1, quoted);
        client.RecordAnalytic("CLICK", 1, quoted, "cvpn-endpoint-1");

        var metrics = DatabaseUtils.GetUnsentRows(client.DatabaseFilePath, DatabaseUtils.MetricsTable);
        // Rows come back in recording order, and a metric recorded without info reads back with
        // null info.
        Assert.Equal(new[] { ("PROFILE_CREATE_ERROR", 0L, (string?)null), ("ROUTE", 1L, quoted) }, metrics.Select(m => (m.Name, m.Value, m.Info)));
        var analytic = Assert.Single(DatabaseUtils.GetUnsentRows(client.DatabaseFilePath, DatabaseUtils.AnalyticsTable));
        Assert.Equal(("CLICK", quoted, "cvpn-endpoint-1"), (analytic.Name, analytic.Info, analytic.EndpointId));
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(500, false)]
    public void MetricsAgent_SendsUnsentRowsAndMarksThemOnlyWhenAccepted(int status, bool marked)
    {
        var client = new MetricsClient(Path.Combine(dir, "metrics.db"));
        client.RecordMetric("LAUNCH");
        client.RecordAnalytic("CLICK_TRAY_QUIT", 1, "say \"bye\"");
        using var server = new LocalHttpServer { DefaultStatus = status };

        new MetricsAgent(client, server.Url + "/metrics/").Shutdown();

        var request = server.Received();
        Assert.Equal(("POST", "/metrics/"), (request.Method, request.Path));
        var body = Encoding.UTF8.GetString(request.Body);
        Assert.Contains("LAUNCH", body);
        Assert.Contains("say \\u0022bye\\u0022", body);
        var unsent = DatabaseUtils.GetUnsentRows(client.DatabaseFilePath, DatabaseUtils.MetricsTable).Count
                     + DatabaseUtils.GetUnsentRows(client.DatabaseFilePath, DatabaseUtils.AnalyticsTable).Count;
        Assert.Equal(marked ? 0 : 2, unsent);
    }

    [Fact]
    public void SendLogs_UploadsTheZippedLogFilesUnderTheReturnedName()
    {
        var logs = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "vellaren-20250101.log"), "first day");
        File.WriteAllText(Path.Combine(logs, "vellaren-20250102.log"), "second day");
        using var server = new LocalHttpServer { DefaultStatus = 201 };

        // A 201 answer counts as success; the returned name is where the upload goes.
        var (success, fileName) = new CrashManager(new MetricsClient(Path.Combine(dir, "m.db")), dir, logs, server.Url + "/logs").SendLogs();

        Assert.True(success);
        var request = server.Received();
        // PUT to the base path plus the returned name, with a body zipping each log file under its
        // own name.
        Assert.Equal(("PUT", "/logs/" + fileName), (request.Method, request.Path));
        using var zip = new ZipArchive(new MemoryStream(request.Body));
        var entries = zip.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Equal("first day", entries["vellaren-20250101.log"]);
        Assert.Equal("second day", entries["vellaren-20250102.log"]);
    }
}
