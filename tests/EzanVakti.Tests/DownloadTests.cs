/*
 * Runs the adhan and image pack services and the update service against a StubServer started in
 * each test and disposed at its end. The pack tests check that installing fills only empty prayer
 * folders, that a cancelled download keeps its .part file and resumes from it, and that packs fail
 * with a clear message when no server is set or none answers. The update test follows a version
 * through CheckAndStageAsync and ApplyAndRestart, first where the test runner has no .app bundle,
 * then with a bundle folder set through BundlePathOverride. Tests call Reset first, since all
 * these services are shared singletons.
 */
using EzanVakti.Services;
using Xunit;
using static EzanVakti.Tests.TestEnv;

namespace EzanVakti.Tests;

/// <summary>Packs and updates against the stub server.</summary>
public class DownloadTests
{
    private static readonly string[] Prayers = ["1-Sabah", "2-Ogle", "3-Ikindi", "4-Aksam", "5-Yatsi"];

    [Fact]
    public async Task AnAdhanPackFillsOnlyTheEmptyPrayerFolders()
    {
        Reset();
        using var server = new StubServer();
        ClearAdhans(Prayers);
        // A file of the user's own in 3-Ikindi, which the pack must leave alone and count as
        // skipped.
        var mine = Wav(Path.Combine(AppPaths.Adhans, "3-Ikindi", "benim.wav"), 0.1);
        var pack = Assert.Single(await AdhanPackService.Instance.GetPacksAsync());
        // InstalledCount is 0 although 3-Ikindi holds a file, since that file is not one of the
        // pack's.
        Assert.Equal(("Klasik", 5, 0), (pack.Name, pack.Count, pack.InstalledCount));

        // Four folders were empty and get the pack's file; the fifth already held one and is
        // skipped.
        Assert.Equal((4, 1), await AdhanPackService.Instance.InstallAsync(pack, (_, _) => { }, default));
        Assert.Equal([mine], Directory.GetFiles(Path.Combine(AppPaths.Adhans, "3-Ikindi")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Data, "packs", "adhan", "Klasik", "1-Sabah", "klasik-sabah.wav")),
            File.ReadAllBytes(Path.Combine(AppPaths.Adhans, "1-Sabah", "klasik-sabah.wav")));
        // A second install finds all five folders filled and downloads nothing.
        Assert.Equal((0, 5), await AdhanPackService.Instance.InstallAsync(pack, (_, _) => { }, default));
    }

    [Fact]
    public async Task ACancelledDownloadKeepsItsPartAndResumes()
    {
        Reset();
        using var server = new StubServer(rate: 2_000_000);
        foreach (var f in Directory.GetFiles(AppPaths.Slides)) File.Delete(f);
        var pack = (await ImagePackService.Instance.GetPacksAsync()).Single(p => p.Name == "Gece");
        var first = pack.Files[0].Target;

        using var cts = new CancellationTokenSource();
        var texts = new List<string>();
        // The callback cancels at the first progress report with a ratio above zero, so the first
        // file stops partway. ThrowsAnyAsync also accepts TaskCanceledException, which derives
        // from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ImagePackService.Instance.InstallAsync(pack,
            (text, ratio) => { texts.Add(text); if (ratio > 0) cts.Cancel(); }, cts.Token));
        var part = new FileInfo(first + ".part");
        Assert.True(part.Length > 0 && part.Length < pack.Files[0].Size);
        Assert.False(File.Exists(first));

        texts.Clear();
        var ratios = new List<double?>();
        // The resumed run reports its progress ratios in non-decreasing order and still returns 3
        // files.
        Assert.Equal(3, await ImagePackService.Instance.InstallAsync(pack, (text, ratio) => { texts.Add(text); ratios.Add(ratio); }, default));
        Assert.StartsWith("Kaldığı yerden sürüyor 1/3", texts[0]);
        Assert.Equal(ratios.Order(), ratios);
        // Downloader renames the .part file onto the target only after the last byte, so no .part
        // is left and the bytes match the server's file.
        Assert.False(File.Exists(first + ".part"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Data, "packs", "image", "Gece", "1.png")), File.ReadAllBytes(first));
        Assert.True(pack.IsFullyInstalled);
        // Everything in place: nothing is downloaded again.
        Assert.Equal(0, await ImagePackService.Instance.InstallAsync(pack, (_, _) => throw new Exception("downloaded"), default));
    }

    [Fact]
    public async Task PacksFailWithTheServerDownOrUnset()
    {
        Reset();
        // The message comes from Downloader.RequireUrl, with "Paket sunucusu" as its subject,
        // because PackServerUrl is not set after Reset.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(ImagePackService.Instance.GetPacksAsync);
        Assert.Equal("Paket sunucusu adresi ayarlı değil (config.json)", e.Message);
        ConfigService.Instance.Config.PackServerUrl = "http://127.0.0.1:9/packs";
        // With an address where the test expects no server to answer, the HttpRequestException
        // reaches the caller, unlike in the update service, which catches it.
        await Assert.ThrowsAsync<HttpRequestException>(AdhanPackService.Instance.GetPacksAsync);
    }

    [Fact]
    public async Task UpdatesStageOnlyANewerVersionAndApplyOnlyToABundle()
    {
        Reset();
        var updates = UpdateService.Instance;
        // Null makes BundlePath search upward from the base directory, and the test runner is in
        // no .app folder.
        UpdateService.BundlePathOverride = null;
        using (new StubServer("1.0.0"))
        {
            // The feed's 1.0.0 is not newer than the assembly version, so nothing is staged and
            // that is not an error.
            Assert.Null(await updates.CheckAndStageAsync());
            Assert.Null(updates.LastError);
        }
        ConfigService.Instance.Config.UpdateFeedUrl = "http://127.0.0.1:9/update.json";
        Assert.Null(await updates.CheckAndStageAsync());
        // CheckAndStageAsync catches the connection failure and maps HttpRequestException to this
        // text instead of throwing.
        Assert.Equal("Güncelleme sunucusuna ulaşılamadı", updates.LastError);

        // Staged outside a bundle (the test runner is none), applying is refused.
        using var server = new StubServer("2.1.0");
        // Without a bundle, the staged .app goes to the EzanVakti-update folder under the temp
        // path.
        Assert.Equal("2.1.0", await updates.CheckAndStageAsync());
        var staged = updates.StagedApp!;
        // BundlePath finds no bundle, so Discard deletes the staged copy and clears the staged
        // version.
        Assert.False(updates.ApplyAndRestart());
        Assert.StartsWith("Program bir .app paketinden çalışmıyor", updates.LastError);
        // Dropped, so the tick does not try it again every second.
        Assert.Equal((null, false), (updates.StagedVersion, Directory.Exists(staged)));

        // With a bundle, the staged one takes its place and is started.
        var bundle = Path.Combine(Root, "apps", "Ezan Vakti.app");
        Directory.CreateDirectory(bundle);
        // A marker file, so the test can see that the old bundle's contents are gone after the
        // swap.
        File.WriteAllText(Path.Combine(bundle, "old"), "");
        UpdateService.BundlePathOverride = bundle;
        try
        {
            Assert.Equal("2.1.0", await updates.CheckAndStageAsync());
            // Staged beside the bundle and named after it, less ".app", plus the version: "Ezan
            // Vakti" gives "Ezan Vakti-2.1.0.app".
            Assert.Equal(Path.Combine(Root, "apps", "Ezan Vakti-2.1.0.app"), updates.StagedApp);
            int from = Log("open.log").Length;
            // The bundle is moved to "Ezan Vakti.app.old", the staged copy takes its name, the
            // .old folder is deleted, and open -n starts the new bundle.
            Assert.True(updates.ApplyAndRestart());
            Assert.False(File.Exists(Path.Combine(bundle, "old")));
            Assert.Contains("Ezan Vakti 2.1.0", File.ReadAllText(Path.Combine(bundle, "Contents", "MacOS", "EzanVakti")));
            await WaitFor(() => Log("open.log").Skip(from).Contains("-n " + bundle));
            // Only the bundle is left: the .old folder, the zip and the .update- folder have all
            // been removed.
            Assert.Equal(["Ezan Vakti.app"], Directory.GetFileSystemEntries(Path.Combine(Root, "apps")).Select(Path.GetFileName));
        }
        finally { UpdateService.BundlePathOverride = null; }
    }
}
