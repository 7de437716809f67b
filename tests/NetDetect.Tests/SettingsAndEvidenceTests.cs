/*
 * Tests that AppSettings survives a save and reload, and falls back to defaults when its file is
 * missing or is not JSON. They also check where EvidenceService puts its evidence folder and how
 * it appends CSV rows. The constructor seeds the settings file before every test, and tests that
 * overwrite it reseed it at the end.
 */
using NetDetect.Models;
using NetDetect.Services;
using Xunit;
using static NetDetect.Tests.TestEnvironment;

namespace NetDetect.Tests;

public class SettingsAndEvidenceTests
{
    public SettingsAndEvidenceTests() => SeedSettings();

    [Fact]
    public void Settings_SavedAndLoadedAgain()
    {
        var settings = AppSettings.Load();
        settings.PingTarget = "127.0.0.2";
        settings.SpeedThreads = 8;
        settings.SpeedServerAutoStart = true;
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal(("127.0.0.2", 8, true), (loaded.PingTarget, loaded.SpeedThreads, loaded.SpeedServerAutoStart));
    }

    [Fact]
    public void Settings_MissingOrBrokenFile_GivesDefaults()
    {
        File.Delete(SettingsPath);
        Assert.Equal(("8.8.8.8", 15, 4, 5201, true), Defaults(AppSettings.Load()));

        File.WriteAllText(SettingsPath, "{ not json");
        Assert.Equal(("8.8.8.8", 15, 4, 5201, true), Defaults(AppSettings.Load()));
        SeedSettings();
    }

    /// <summary>
    /// Folds three booleans into one value, which is true only when SoundEnabled and AutoDetect are
    /// on and SpeedServerAutoStart is off.
    /// </summary>
    private static (string, int, int, int, bool) Defaults(AppSettings s) =>
        (s.PingTarget, s.SpeedDuration, s.SpeedThreads, s.SpeedServerPort, s.SoundEnabled && s.AutoDetect && !s.SpeedServerAutoStart);

    [Fact]
    public void EvidenceFolder_HoldsTheInventory()
    {
        string folder = EvidenceService.GetEvidenceFolder();
        Assert.True(Directory.Exists(folder));
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), folder);
        Assert.Equal(folder, Path.GetDirectoryName(EvidenceService.GetCsvPath()));
    }

    [Fact]
    public void Csv_HeaderWrittenOnce_AndSpecialFieldsQuoted()
    {
        // Deleting the CSV first means the first append below must write the header.
        File.Delete(EvidenceService.GetCsvPath());
        var snapshot = new NetworkInfoSnapshot { AdapterName = "eth0", IPerfStatus = "linha 1\nlinha 2" };

        EvidenceService.AppendRowToCsv(snapshot, "P1;\"A\"", "ONLINE (1 ms)", "Teste");
        EvidenceService.AppendRowToCsv(snapshot, "P2", "ONLINE (1 ms)", "Teste");

        string text = File.ReadAllText(EvidenceService.GetCsvPath());
        // Two appends to a fresh file must yield exactly one header line.
        Assert.Equal(1, text.Split('\n').Count(line => line.StartsWith("Data/Hora;")));
        // A field holding ';' and quotes gets wrapped in quotes with its inner quotes doubled, so
        // P1;"A" becomes "P1;""A""".
        Assert.Contains(";\"P1;\"\"A\"\"\";Teste;eth0;", text);
        // A field with a newline gets quoted and keeps the raw newline inside.
        Assert.Contains(";\"linha 1\nlinha 2\"", text);
        Assert.Contains(";P2;Teste;eth0;", text);
    }
}
