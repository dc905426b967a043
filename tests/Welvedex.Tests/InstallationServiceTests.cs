/*
 * Runs InstallationService on real files in a temp game folder, installing into its Chapter1
 * subfolder. It checks install, update, uninstall, verify, repair, option changes, and refusal of
 * a manifest path that leaves the install root. FileVerificationService does the hash checks. Most
 * tests start from InstallVersionOneAsync, which plants original game files and installs version
 * 1.0.0 with the required voices option. Later steps can then be compared against both the
 * original and the installed content.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Welvedex.Core.Models;
using Welvedex.Core.Services;
using Welvedex.Core.Services.Installation;
using Welvedex.Core.Services.Verification;
using Welvedex.Models;

namespace Welvedex.Tests;

/// <summary>
/// Packages are staged as DownloadService and MainViewModel stage them: base files at the root
/// (install, repair, update), option folders named by id (install, update, options), base in "base"
/// (options).
/// </summary>
public class InstallationServiceTests
{
    /// <summary>
    /// Relative to _gamePath. The service receives both values, and _installRoot mirrors the folder
    /// the files are expected to land in.
    /// </summary>
    private const string InstallRelativePath = "Chapter1";
    private readonly string _gamePath = FolderHandler.NewTempFolder();
    private readonly string _installRoot;
    private readonly InstallationService _service = new(
        NullLogger<InstallationService>.Instance,
        new HttpClientService(new HttpClient(), NullLogger<HttpClientService>.Instance),
        new FileVerificationService(NullLogger<FileVerificationService>.Instance));
    /// <summary>
    /// Shared mutable chapter. The service sets its IsInstalled, InstalledVersion and
    /// InstalledOptions, which the tests read back.
    /// </summary>
    private readonly Chapter _chapter = new() { Id = 1, Name = "Chapitre 1", Version = "1.0.0" };

    public InstallationServiceTests()
    {
        _installRoot = Path.Combine(_gamePath, InstallRelativePath);
    }

    /// <summary>
    /// Size is the string length, which equals the byte count only for ASCII. Every content passed
    /// to this helper is ASCII.
    /// </summary>
    private static ChapterFile FileOf(string path, string content) =>
        new() { Path = path, Checksum = "sha256:" + FolderHandler.Sha256(content), Size = content.Length };

    /// <summary>
    /// The base files are a pak and a movie. voices is required, while subtitles and hd are not
    /// marked required. Only pakContent differs between versions, so a version change shows up in
    /// Paks/ch1_fr.pak.
    /// </summary>
    private static ChapterDetailManifest Manifest(string version, string pakContent) => new()
    {
        Version = version,
        Files = [FileOf("Paks/ch1_fr.pak", pakContent), FileOf("Movies/Intro.mp4", "film fr")],
        Options =
        [
            new ChapterOption { Id = "voices", Required = true, Files = [FileOf("Audio/voices.bank", "voix")] },
            new ChapterOption { Id = "subtitles", Files = [FileOf("Text/subtitles.txt", "sous-titres")] },
            new ChapterOption { Id = "hd", Files = [FileOf("Textures/hd.pak", "hd")] }
        ]
    };

    /// <summary>
    /// Only the ids voices, subtitles and hd stage anything. Their contents equal those in
    /// Manifest, so the staged files match the manifest checksums.
    /// </summary>
    private static string StagePackage(string pakContent, string baseFolder = "", params string[] optionIds)
    {
        var package = FolderHandler.NewTempFolder();
        void Write(string relativePath, string content)
        {
            var path = Path.Combine(package, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }

        Write(Path.Combine(baseFolder, "Paks", "ch1_fr.pak"), pakContent);
        Write(Path.Combine(baseFolder, "Movies", "Intro.mp4"), "film fr");
        if (optionIds.Contains("voices")) Write(Path.Combine("voices", "Audio", "voices.bank"), "voix");
        if (optionIds.Contains("subtitles")) Write(Path.Combine("subtitles", "Text", "subtitles.txt"), "sous-titres");
        if (optionIds.Contains("hd")) Write(Path.Combine("hd", "Textures", "hd.pak"), "hd");
        return package;
    }

    /// <summary>
    /// The collection expression puts the install root before the given segments, so
    /// Installed("Paks", "x") is _installRoot/Paks/x.
    /// </summary>
    private string Installed(params string[] segments) => Path.Combine([_installRoot, .. segments]);

    private async Task InstallVersionOneAsync()
    {
        // The movie and pak exist before the install so the installer has game files to replace.
        // Their 'original' contents are checked again after uninstall.
        Directory.CreateDirectory(Installed("Movies"));
        Directory.CreateDirectory(Installed("Paks"));
        File.WriteAllText(Installed("Movies", "Intro.mp4"), "film original");
        File.WriteAllText(Installed("Paks", "ch1_fr.pak"), "pak original");
        // Stages only voices, so subtitles and hd stay uninstalled in every test that starts here.
        Assert.True(await _service.InstallChapterAsync(_chapter, Manifest("1.0.0", "pak v1"), _gamePath, InstallRelativePath, StagePackage("pak v1", "", "voices"), null));
    }

    [Fact]
    public async Task InstallCopiesTheBaseAndRequiredOptionFilesKeepsReplacedGameFilesAndWritesTheMarker()
    {
        await InstallVersionOneAsync();

        Assert.Equal("pak v1", File.ReadAllText(Installed("Paks", "ch1_fr.pak")));
        Assert.Equal("film fr", File.ReadAllText(Installed("Movies", "Intro.mp4")));
        Assert.Equal("voix", File.ReadAllText(Installed("Audio", "voices.bank")));
        // The replaced game movie is kept beside the new one with the .BeforeTradFR suffix.
        Assert.Equal("film original", File.ReadAllText(Installed("Movies", "Intro.mp4.BeforeTradFR")));

        // The .welvedex.installed marker in the install root records the version and the installed
        // option ids as JSON.
        using var marker = JsonDocument.Parse(File.ReadAllText(Installed(".welvedex.installed")));
        Assert.Equal("1.0.0", marker.RootElement.GetProperty("version").GetString());
        Assert.Equal(["voices"], marker.RootElement.GetProperty("installedOptions").EnumerateArray().Select(option => option.GetString()));
    }

    [Fact]
    public async Task UpdateReplacesTheBaseFilesAndCopiesRequiredAndStagedOptions()
    {
        await InstallVersionOneAsync();
        _chapter.Version = "2.0.0";

        // An already-cancelled token must make the update fail and leave version 1 in place: the
        // chapter is still installed, the old pak remains and the marker is present.
        Assert.False(await _service.UpdateChapterAsync(_chapter, Manifest("2.0.0", "pak v2"), _gamePath, InstallRelativePath,
            StagePackage("pak v2", "", "voices"), null, new CancellationToken(canceled: true)));
        Assert.True(_chapter.IsInstalled);
        Assert.Equal("pak v1", File.ReadAllText(Installed("Paks", "ch1_fr.pak")));
        Assert.True(File.Exists(Installed(".welvedex.installed")));

        // subtitles is staged but not required, and the assertions expect its file to be copied.
        // Staged optional folders are therefore installed on update.
        var updated = await _service.UpdateChapterAsync(_chapter, Manifest("2.0.0", "pak v2"), _gamePath, InstallRelativePath,
            StagePackage("pak v2", "", "voices", "subtitles"), null);

        Assert.True(updated);
        Assert.Equal("pak v2", File.ReadAllText(Installed("Paks", "ch1_fr.pak")));
        Assert.Equal("voix", File.ReadAllText(Installed("Audio", "voices.bank")));
        Assert.Equal("sous-titres", File.ReadAllText(Installed("Text", "subtitles.txt")));
        Assert.Equal("2.0.0", _chapter.InstalledVersion);
    }

    [Fact]
    public async Task UninstallRemovesTheFilesAndTheMarkerAndRestoresTheReplacedGameFiles()
    {
        await InstallVersionOneAsync();

        Assert.True(await _service.UninstallChapterAsync(_chapter, Manifest("1.0.0", "pak v1"), _gamePath, InstallRelativePath));

        Assert.False(File.Exists(Installed("Audio", "voices.bank")));
        // Both replaced game files come back with their original contents and the .BeforeTradFR
        // copy is gone. This means the pak was also kept at install time.
        Assert.Equal("pak original", File.ReadAllText(Installed("Paks", "ch1_fr.pak")));
        Assert.Equal("film original", File.ReadAllText(Installed("Movies", "Intro.mp4")));
        Assert.False(File.Exists(Installed("Movies", "Intro.mp4.BeforeTradFR")));
        Assert.False(File.Exists(Installed(".welvedex.installed")));
        Assert.False(_chapter.IsInstalled);
    }

    [Fact]
    public async Task VerifyReportsAChangedFileAndRepairPutsThePackageCopyBack()
    {
        await InstallVersionOneAsync();
        var manifest = Manifest("1.0.0", "pak v1");
        // Corrupts the installed pak so its hash no longer matches the manifest.
        File.WriteAllText(Installed("Paks", "ch1_fr.pak"), "pak abîmé");

        // Results are keyed by relative path with the platform separator, hence Path.Combine
        // instead of the manifest's forward slashes.
        var results = await _service.VerifyInstalledChapterAsync(_chapter, manifest, _gamePath, InstallRelativePath);
        Assert.False(results[Path.Combine("Paks", "ch1_fr.pak")]);
        Assert.True(results[Path.Combine("Movies", "Intro.mp4")]);

        // Repair copies the staged base pak back over the corrupted one.
        Assert.True(await _service.RepairChapterAsync(_chapter, manifest, _gamePath, InstallRelativePath, StagePackage("pak v1", "", "voices"), null));
        Assert.Equal("pak v1", File.ReadAllText(Installed("Paks", "ch1_fr.pak")));

        File.WriteAllText(Installed("Paks", "ch1_fr.pak"), "pak abîmé");
        // An empty package folder has nothing to copy from, so repair reports failure.
        Assert.False(await _service.RepairChapterAsync(_chapter, manifest, _gamePath, InstallRelativePath, FolderHandler.NewTempFolder(), null));

        // An installed option's file at a base file's path is repaired from the option's folder.
        manifest.Options[0].Files.Add(FileOf("Paks/ch1_fr.pak", "pak voix"));
        var package = StagePackage("pak v1", "", "voices");
        // The staged voices folder gets the option's own version of the pak next to its usual
        // voices.bank.
        Directory.CreateDirectory(Path.Combine(package, "voices", "Paks"));
        File.WriteAllText(Path.Combine(package, "voices", "Paks", "ch1_fr.pak"), "pak voix");
        Assert.True(await _service.RepairChapterAsync(_chapter, manifest, _gamePath, InstallRelativePath, package, null));
        Assert.Equal("pak voix", File.ReadAllText(Installed("Paks", "ch1_fr.pak")));
    }

    [Fact]
    public async Task ApplyingAnotherOptionSetRemovesTheOldOptionFilesAndCopiesTheNewOnes()
    {
        await InstallVersionOneAsync();
        var manifest = Manifest("1.0.0", "pak v1");

        // The package stages the base files in 'base'. The list names the chosen optional ids, and
        // voices, being required, stays installed without being listed.
        Assert.True(await _service.ApplyChapterOptionsAsync(_chapter, manifest, _gamePath, InstallRelativePath,
            StagePackage("pak v1", "base", "voices", "subtitles"), ["subtitles"], null));
        Assert.True(File.Exists(Installed("Text", "subtitles.txt")));

        Assert.True(await _service.ApplyChapterOptionsAsync(_chapter, manifest, _gamePath, InstallRelativePath,
            StagePackage("pak v1", "base", "voices", "hd"), ["hd"], null));

        // Switching to hd removes the subtitles file, adds the hd file and keeps the required
        // voices file.
        Assert.False(File.Exists(Installed("Text", "subtitles.txt")));
        Assert.Equal("hd", File.ReadAllText(Installed("Textures", "hd.pak")));
        Assert.Equal("voix", File.ReadAllText(Installed("Audio", "voices.bank")));
        // Order() makes the check independent of the order in which the service stores the ids.
        Assert.Equal(["hd", "voices"], _chapter.InstalledOptions.Order());
    }

    [Fact]
    public async Task AManifestPathThatClimbsOutFailsTheInstallAndWritesNothingOutside()
    {
        var package = StagePackage("pak v1");
        // '../x' resolves to _gamePath/x, one level above the install root.
        var manifest = new ChapterDetailManifest { Version = "1.0.0", Files = [FileOf("../x", "hors du paquet")] };

        Assert.False(await _service.InstallChapterAsync(_chapter, manifest, _gamePath, InstallRelativePath, package, null));
        // The refused install must not have written the file outside the install root.
        Assert.False(File.Exists(Path.Combine(_gamePath, "x")));
    }
}
