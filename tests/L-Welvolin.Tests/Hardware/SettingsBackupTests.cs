using System.IO.Compression;
using CalleVel;
using Xunit;

namespace LWelvolin.Tests.Hardware;

/// <summary>Settings backup: export a zip of the user files, import it back over changed files with a backup of them, refuse bad zips.</summary>
[Collection("roaming")]
public class SettingsBackupTests
{
    private static readonly DateTime Stamp = new(2024, 5, 6, 7, 8, 9);

    [Fact]
    public void ExportThenImport_RestoresFilesAndBacksUpTheReplacedOnes()
    {
        var dir = SettingsBackup.RoamingDirectory;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "rgb.cfg"), "effect=Single");
        File.WriteAllText(Path.Combine(dir, "obtaza_fancurve_custom3.cfg"), "format=4");
        File.WriteAllText(Path.Combine(dir, "log.txt"), "not a setting");
        var zip = Path.Combine(TestEnvironment.Root, SettingsBackup.BuildFileName(Stamp));

        var export = SettingsBackup.Export(zip, Stamp);
        var names = export.Included.Select(e => e.EntryName).ToList();
        Assert.Contains("Roaming/rgb.cfg", names);
        Assert.Contains("Roaming/obtaza_fancurve_custom3.cfg", names);
        Assert.DoesNotContain(names, n => n.EndsWith("log.txt"));
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            Assert.NotNull(archive.GetEntry(SettingsBackup.ReadmeEntryName));
            // config.json 属于 AppConfig（其他测试在写），这里不让它参与导入。
            foreach (var e in archive.Entries.Where(e => e.Name.StartsWith("config.json")).ToList()) e.Delete();
        }

        File.WriteAllText(Path.Combine(dir, "rgb.cfg"), "effect=Rainbow");
        var import = SettingsBackup.Import(zip, Stamp.AddSeconds(1));

        Assert.Equal("effect=Single", File.ReadAllText(Path.Combine(dir, "rgb.cfg")));
        Assert.Equal("effect=Rainbow", File.ReadAllText(Path.Combine(import.BackupDirectory, "Roaming", "rgb.cfg")));
        Assert.Contains("Roaming/obtaza_fancurve_custom3.cfg", import.Restored);
        Assert.Empty(import.Failed);
    }

    [Theory]
    [InlineData("Roaming/../evil.cfg")]  // 路径穿越
    [InlineData("Other/notes.txt")]      // 没有任何设置文件
    public void Import_RefusesZipsWithoutSafeSettings(string entryName)
    {
        var zip = Path.Combine(TestEnvironment.Root, "bad-" + entryName.Length + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            writer.Write("x");
        Assert.Throws<InvalidDataException>(() => SettingsBackup.Import(zip, Stamp));
    }
}

/// <summary>Import replaces what the running program holds: a later Set/Flush keeps the imported config.json.</summary>
[Collection("backend")]
public class SettingsImportConfigTests
{
    [Fact]
    public void Import_ThenSetAndFlush_KeepsImportedValue()
    {
        var stamp = new DateTime(2024, 5, 7, 7, 8, 9);
        var exported = Guid.NewGuid().ToString("N");  // 每次不同：Set 一定记为改动，Flush 一定写出 config.json
        AppConfig.Set("test_import_value", exported);
        AppConfig.Flush();
        var zip = Path.Combine(TestEnvironment.Root, "config-" + SettingsBackup.BuildFileName(stamp));
        SettingsBackup.Export(zip, stamp);
        AppConfig.Set("test_import_value", "changed");

        SettingsBackup.Import(zip, stamp);
        AppConfig.Set("test_import_later", "later-" + exported);
        AppConfig.Flush();

        Assert.Equal(exported, AppConfig.GetString("test_import_value"));
        Assert.Contains(exported, File.ReadAllText(Path.Combine(SettingsBackup.RoamingDirectory, "config.json")));
    }
}
