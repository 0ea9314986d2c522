using System.Text.Json;
using RalteLio.Core;
using RalteLio.Persistence;
using RalteLio.Protocols;

namespace RalteLio.Tests;

/// <summary>Settings, saved passwords and site import/export, each in its own temporary state folder.</summary>
public sealed class PersistenceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("raltelio-state-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static SiteProfile Site(string name, string host) => new()
    {
        Name = name, Protocol = RemoteProtocol.Sftp, Host = host, Port = 22, UserName = "synthetic",
        ExpectedSshHostKeySha256 = "SHA256:" + new string('A', 43), LocalDirectory = "/tmp", RemoteDirectory = "/upload",
        UploadRules = new TransferPolicyLayer { Conflict = ConflictPolicy.Skip, Exclusions = [new ExclusionRule("logs", ExclusionKind.FileName, "*.log")] }
    };

    private static AppSettings Settings(params SiteProfile[] sites) => new()
    {
        Sites = sites, LastSiteId = sites[0].Id, StarredSiteIds = [sites[0].Id], Language = "ja-JP", VerifyContent = true,
        GlobalDownloadRules = new TransferPolicyLayer { ReplaceExclusions = true, Exclusions = [new ExclusionRule("git", ExclusionKind.DirectoryName, ".git", false)] }
    };

    [Fact]
    public async Task SettingsWithSitesAndRulesSurviveAReload()
    {
        var saved = Settings(Site("生产", "127.0.0.1"), Site("备份", "localhost"));
        using (var store = new StateStore(_folder))
        {
            Assert.Null(await store.LoadAsync<AppSettings>("settings"));
            Assert.True(new AppSettings().PreviewBeforeTransfer);
            await store.SaveAsync("settings", saved);
        }
        using var reopened = new StateStore(_folder);
        var loaded = await reopened.LoadAsync<AppSettings>("settings");
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
        Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(_folder).Select(Path.GetFileName));
        Assert.Equal(22, loaded!.Sites[0].ToConnectionOptions("pw").EffectivePort);
        await reopened.DeleteAsync("settings");
        Assert.Null(await reopened.LoadAsync<AppSettings>("settings"));
    }

    [Fact]
    public async Task ASaveThatCannotWriteOrIsInvalidKeepsTheOldDocument()
    {
        using var store = new StateStore(_folder);
        var old = Settings(Site("旧", "127.0.0.1"));
        await store.SaveAsync("settings", old);
        string before = File.ReadAllText(Path.Combine(_folder, "settings.json"));
        Directory.CreateDirectory(Path.Combine(_folder, "settings.json.tmp")); // the place the new version is written first
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.SaveAsync("settings", old with { Language = "en-US" }));
        Directory.Delete(Path.Combine(_folder, "settings.json.tmp"));
        var site = Site("重复", "localhost");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync("settings", old with { Sites = [site, site] }));
        Assert.Equal(before, File.ReadAllText(Path.Combine(_folder, "settings.json")));
        Assert.Equal("ja-JP", (await store.LoadAsync<AppSettings>("settings"))!.Language);
    }

    [Fact]
    public async Task ASitePasswordIsRememberedProtectedReadAndForgotten()
    {
        var id = Guid.NewGuid();
        using (var vault = new CredentialVault(_folder))
        {
            Assert.Null(await vault.GetAsync(id));
            await vault.SetAsync(id, "synthetic-密码");
            Assert.Equal("synthetic-密码", await vault.GetAsync(id));
        }
        Assert.DoesNotContain(Directory.GetFiles(_folder), file => File.ReadAllText(file).Contains("synthetic"));
        using var second = new CredentialVault(_folder);
        Assert.Equal("synthetic-密码", await second.GetAsync(id));
        await second.DeleteAsync(id);
        Assert.Null(await second.GetAsync(id));
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void ExportedSitesImportIntoOtherSettingsSkippingDuplicates()
    {
        SiteProfile a = Site("甲", "127.0.0.1"), b = Site("乙", "localhost"), c = Site("丙", "ftp.example.invalid");
        string json = new SiteArchive { Sites = [a, b, c] }.Serialize();
        var current = Settings(a with { Name = "本机甲" }, Site("同一端点", "LOCALHOST"));
        var (merged, imported, skipped) = SiteArchive.Parse(json).Merge(current);
        Assert.Equal((1, 2), (imported, skipped));
        Assert.Equal(new[] { "本机甲", "同一端点", "丙" }, merged.Sites.Select(site => site.Name));
        Assert.Equal(c.UploadRules!.Exclusions![0], merged.Sites[2].UploadRules!.Exclusions![0]);
    }

    [Theory]
    [InlineData("{\"SchemaVersion\":1,\"Sites\":[", typeof(JsonException))]
    [InlineData("null", typeof(JsonException))]
    [InlineData("{\"Sites\":[]}", typeof(JsonException))]
    [InlineData("{\"SchemaVersion\":2,\"Sites\":[]}", typeof(InvalidDataException))]
    [InlineData("{\"SchemaVersion\":1,\"Sites\":[null]}", typeof(InvalidDataException))]
    public async Task ACorruptDocumentOrWrongSchemaIsRefused(string json, Type error)
    {
        File.WriteAllText(Path.Combine(_folder, "settings.json"), json);
        using var store = new StateStore(_folder);
        Assert.IsType(error, await Record.ExceptionAsync(() => store.LoadAsync<AppSettings>("settings")));
        Assert.Equal(json, File.ReadAllText(Path.Combine(_folder, "settings.json")));
        if (json.StartsWith("{\"SchemaVersion\"")) Assert.IsType(error, Record.Exception(() => SiteArchive.Parse(json)));
    }
}
