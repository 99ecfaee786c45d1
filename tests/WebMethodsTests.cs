/*
 * Runs the plug-in end to end through the stub Host. Each test uses a fresh temporary working
 * directory holding a copy of the Local store, because Stores and Installed resolve relative to
 * it. Start builds a further instance to check what persists on disk.
 */
using Xunit;

namespace StorePlugin;

public class WebMethodsTests
{
    private readonly WebMethods m_api;

    public WebMethodsTests()
    {
        // xUnit builds a new instance for each test, so each test gets its own directory.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory + "../../../../stubs/Stores/Local"))
            File.Copy(file, Directory.CreateDirectory("Stores/Local") + "/" + Path.GetFileName(file));
        m_api = Start();
    }

    private static WebMethods Start()
    {
        var host = new Host();
        new PluginMain(host, host).Init(out var api);
        return (WebMethods)api;
    }

    [Fact]
    public async Task BrowsesAndInstallsWithinFilterSelections()
    {
        Assert.Equal("Local", Assert.Single(m_api.GetAvailableStores()).Name);
        Assert.Equal("Game", Assert.Single(m_api.GetStoreFilterKeys("Local")));
        m_api.SetStoreFilterSelections("Local", new() { ["Game"] = "Valheim" });
        Assert.Equal("Valheim", m_api.GetStoreFilterSelections("Local")["Game"]);
        // Still two values, because the Game selection is left out when listing Game values.
        Assert.Equal(2, (await m_api.GetStoreFilterValues("Local", "Game")).Count());
        Assert.Equal("Maps", Assert.Single(await m_api.GetStoreCategories("Local")).Id);
        Assert.Equal("forest", Assert.Single((await m_api.GetStoreEntriesForCategory("Local", "Maps")).Records).Id);
        Assert.Equal("forest", Assert.Single((await m_api.SearchStore("Local", "MAPS")).Records).Id);
        // chat falls outside the Valheim selection, so its install task errors out.
        Assert.False((await m_api.InstallStoreEntry("Local", "chat")).Status);
    }

    [Theory]
    [InlineData("entry")]
    [InlineData("store")]
    [InlineData("everything")]
    public async Task InstallsDisablesUpdatesAndUninstalls(string Scope)
    {
        await m_api.InstallStoreEntry("Local", "desert");
        await m_api.InstallStoreEntry("Local", "chat");
        await m_api.SetStoreEntryDisabled("Local", "desert", true);
        await m_api.SetStoreEntryAutoUpdate("Local", "chat", false);
        // Bumps every file in the store folder to 2.0, so updates find a newer version and copy
        // new content.
        foreach (var file in Directory.GetFiles("Stores/Local"))
            File.WriteAllText(file, File.ReadAllText(file).Replace("1.0", "2.0"));
        // Without this, the cached catalogue would still offer 1.0.
        m_api.ClearStoreData("Local");
        var task = Scope == "entry" ? m_api.UpdateStoreEntry("Local", "desert") : Scope == "store" ? m_api.UpdateStoreEntries("Local") : m_api.UpdateEverything();
        Assert.True((await task).Status);
        var desert = await m_api.GetStoreEntry("Local", "desert");
        // A fresh instance reads chat's state back from installed.json.
        var chat = await Start().GetStoreEntry("Local", "chat");
        // Update keeps desert disabled. chat stays at 1.0 because it is either not named or has
        // AutoUpdate off.
        Assert.Equal(("2.0", true, "1.0", false), (desert.Installed, desert.Disabled, chat.Installed, chat.AutoUpdate));
        Assert.Equal("2.0", File.ReadAllText("Installed/desert.txt.disabled"));
        await m_api.SetStoreEntryDisabled("Local", "desert", false);
        Assert.True((await m_api.UninstallStoreEntry("Local", "desert")).Status);
        Assert.Empty(Directory.GetFiles("Installed", "desert*"));
        Assert.False((await m_api.UninstallStoreEntry("Local", "desert")).Status);
    }
}
