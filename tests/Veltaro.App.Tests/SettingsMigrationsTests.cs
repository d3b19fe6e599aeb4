using System.Text.Json.Nodes;
using Veltaro.App;
using Xunit;

namespace Veltaro.App.Tests;

public class SettingsMigrationsTests
{
    [Fact]
    public void AnOldFileWithRestoreOnQuitOffIsUpgradedToOn()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-app-test-");
        try
        {
            var path = Path.Combine(dir.FullName, "app-settings.json");
            File.WriteAllText(path, """{"restoreOnQuit": false, "hideOnClickElsewhere": true}""");
            var store = new AppSettingsStore(path);
            SettingsMigrations.ForceRestoreOnQuit(store);
            var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            Assert.True(saved["restoreOnQuit"]!.GetValue<bool>());
            Assert.True(saved["hideOnClickElsewhere"]!.GetValue<bool>());
        }
        finally
        {
            dir.Delete(true);
        }
    }

    [Fact]
    public void AFirstReadThatFailsKeepsTheOtherSettingsOnTheNextWrite()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-app-test-");
        try
        {
            var path = Path.Combine(dir.FullName, "app-settings.json");
            File.WriteAllText(path, """{"hideOnClickElsewhere": true}""");
            var store = new AppSettingsStore(path);
            // Another process is still writing the file, so the first read fails.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Throws<IOException>(() => store.Get("hideOnClickElsewhere"));
            }
            store.Set("restoreOnQuit", true);
            var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            Assert.True(saved["hideOnClickElsewhere"]!.GetValue<bool>());
            Assert.True(saved["restoreOnQuit"]!.GetValue<bool>());
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
