/*
 * Exercises FileAssistant against the real disk inside a new temporary folder for each test. The
 * constructor wires the assistant to a TempDirectoryRetriever rooted in that folder, a
 * ZipCompressionManager, the real FileSystem, RetryPolicies with a null logger and the system
 * clock, and Dispose deletes the folder with everything in it. xUnit builds a new instance for
 * every test, so no files carry over between tests. Each test seeds files with Write, calls the
 * assistant, then checks the disk with plain System.IO calls. Test parallelisation is off for the
 * whole assembly, so RetryPoliciesTests, which swaps Polly's static clock, never runs alongside
 * these tests.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;
using System.IO.Compression;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Polly.Services;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellera.FieldComponentLibrary.Polly.Tests;

public sealed class FileAssistantTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder at once, so tests never share a
    /// root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly FileAssistant _assistant;

    public FileAssistantTests()
    {
        // The retriever only builds directory objects and creates nothing, so any folder a test
        // later finds on disk was made by the assistant.
        _assistant = new FileAssistant(
            new ZipCompressionManager(),
            new TempDirectoryRetriever(_root),
            new FileSystem(),
            new RetryPolicies(NullLogger<Interfaces.IRetryPolicies>.Instance),
            TimeProvider.System,
            NullLogger<FileAssistant>.Instance);
    }

    /// <summary>
    /// A recursive delete removes the whole tree; a stream a test leaves open can make this throw.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates the parent folders first, so nested paths such as "src/sub/c.txt" work. The default
    /// contents "x" keep every seeded file non-empty.
    /// </summary>
    private string Write(string relativePath, string contents = "x")
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
        return path;
    }

    [Fact]
    public void GetsHandles()
    {
        var path = Write("a.txt");

        Assert.True(_assistant.GetFile(path).Exists);
        Assert.Equal(path, _assistant.GetFile(_assistant.GetDirectory(_root), "a.txt").FullName);
        Assert.True(_assistant.GetDirectory(_root).Exists);
        // The stream is disposed before the read-back, so the bytes are flushed and the handle is
        // released.
        using (var stream = _assistant.GetFileStream(Path.Combine(_root, "s.bin"), FileMode.Create, FileAccess.Write))
        {
            stream.Write([1, 2]);
        }

        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(_root, "s.bin")));
    }

    [Fact]
    public async Task WritesAndReadsBytes()
    {
        var path = Path.Combine(_root, "a.bin");
        await _assistant.WriteFileAsync([1, 2, 3], path);
        Assert.Equal(new byte[] { 1, 2, 3 }, await _assistant.ReadFileAsync(path));

        // Writing [4] over [1, 2, 3] must read back as just [4], so the write replaces the old
        // contents rather than overwriting them in place.
        await _assistant.WriteFileAsync([4], _assistant.GetFile(path));
        Assert.Equal(new byte[] { 4 }, await _assistant.ReadFileAsync(path));
    }

    [Fact]
    public void CopiesOneFileIntoNewFolderOverwriting()
    {
        var source = _assistant.GetFile(Write("a.txt", "new"));
        var destination = _assistant.GetFile(Path.Combine(_root, "out", "b.txt"));
        // The folder "out" does not exist before this call, so the first copy must create it. The
        // file is then changed to "old" to prove that the second copy overwrites it.
        _assistant.CopyFile(source, destination);
        File.WriteAllText(destination.FullName, "old");

        var copied = _assistant.CopyFile(source, destination);

        Assert.True(copied.Exists);
        Assert.Equal("new", File.ReadAllText(copied.FullName));
    }

    [Fact]
    public async Task CopiesFileContentsWritingThenAppending()
    {
        var source = _assistant.GetFile(Write("a.txt", "one\ntwo"));
        var destination = _assistant.GetFile(Path.Combine(_root, "b.txt"));

        // The source ends without a newline, yet the result must read as four lines, not "one",
        // "twoone", "two". The first call writes the destination, and the second appends on a new
        // line.
        await _assistant.CopyFileContentsAsync(source, destination);
        await _assistant.CopyFileContentsAsync(source, destination);

        Assert.Equal(["one", "two", "one", "two"], File.ReadAllLines(destination.FullName));
    }

    [Fact]
    public void CopiesFilesByPattern()
    {
        Write("src/a.txt");
        Write("src/b.log");
        Write("src/sub/c.txt");
        var source = _assistant.GetDirectory(Path.Combine(_root, "src"));
        var destination = _assistant.GetDirectory(Path.Combine(_root, "dst"));

        // Without a search option only the top folder is searched, giving a.txt. With
        // AllDirectories, src/sub/c.txt is added, and b.log never matches "*.txt". The second call
        // copies a.txt over the one already in dst without throwing.
        var top = _assistant.CopyFiles(source, destination, "*.txt");
        var all = _assistant.CopyFiles(source, destination, "*.txt", SearchOption.AllDirectories);

        Assert.Equal(["a.txt"], top.Select(f => f.Name));
        // Order() is needed because the order of enumeration is not fixed.
        Assert.Equal(["a.txt", "c.txt"], all.Select(f => f.Name).Order());
        Assert.True(all.All(f => f.Exists));
        Assert.True(File.Exists(Path.Combine(_root, "src", "a.txt")));
    }

    [Fact]
    public void MovesFilesByPattern()
    {
        Write("src/a.txt");
        Write("src/b.log");
        var moved = _assistant.MoveFiles(
            _assistant.GetDirectory(Path.Combine(_root, "src")),
            _assistant.GetDirectory(Path.Combine(_root, "dst")),
            "*.txt");

        // The single moved file must report its new path in dst, and only b.log, which does not
        // match the pattern, stays in src.
        Assert.Equal(Path.Combine(_root, "dst", "a.txt"), Assert.Single(moved).FullName);
        Assert.True(moved[0].Exists);
        Assert.Equal(["b.log"], Directory.GetFiles(Path.Combine(_root, "src")).Select(Path.GetFileName));
    }

    [Fact]
    public void ExtractsZipIntoGivenOrNewDownloadFolder()
    {
        var zipPath = Path.Combine(_root, "a.zip");
        // writer is declared after zip, so it is disposed first and the entry is written before
        // the archive closes.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("inner.txt").Open());
            writer.Write("zipped");
        }

        var zipFile = _assistant.GetFile(zipPath);
        // With no target folder, the zip goes into a new folder whose parent is Downloads, which
        // the assistant must create. The second call extracts the same zip into the folder it is
        // given.
        var newFolder = _assistant.ExtractFile(zipFile);
        var given = _assistant.ExtractFile(zipFile, _assistant.GetDirectory(Path.Combine(_root, "given")));

        Assert.Equal(Path.Combine(_root, "Downloads"), newFolder.Parent!.FullName);
        Assert.Equal("zipped", File.ReadAllText(Path.Combine(newFolder.FullName, "inner.txt")));
        Assert.Equal("zipped", File.ReadAllText(Path.Combine(given.FullName, "inner.txt")));
    }

    [Fact]
    public void DeletesFiles()
    {
        var a = Write("a.txt");
        Write("b.txt");
        var c = Write("c.txt");

        _assistant.DeleteFile(_assistant.GetFile(a));
        _assistant.DeleteFile(_assistant.GetDirectory(_root), "b.txt");
        // a.txt was already deleted above, so the bag also checks that a missing file in the set
        // causes no error.
        _assistant.DeleteFiles(new ConcurrentBag<IFileInfo>([_assistant.GetFile(c), _assistant.GetFile(a)]));

        Assert.Empty(Directory.GetFiles(_root));
    }

    [Fact]
    public void CleansFolderOfFilesByPatternInTopFolderOnly()
    {
        Write("d/a.txt");
        Write("d/b.log");
        Write("d/sub/c.txt");

        // Without recursion only top-level matches go, so d/sub/c.txt survives.
        _assistant.DeleteFiles(_assistant.GetDirectory(Path.Combine(_root, "d")), "*.txt");

        Assert.Equal(["b.log"], Directory.GetFiles(Path.Combine(_root, "d")).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(_root, "d", "sub", "c.txt")));
    }

    [Fact]
    public void DeletesFolders()
    {
        Write("a/x.txt");
        Write("b/x.txt");
        Write("c/x.txt");
        Write("p/old1/x.txt");
        Write("p/keep/x.txt");

        _assistant.DeleteDirectory(_assistant.GetDirectory(Path.Combine(_root, "a")));
        _assistant.DeleteDirectories(new ConcurrentBag<IDirectoryInfo>(
            [_assistant.GetDirectory(Path.Combine(_root, "b")), _assistant.GetDirectory(Path.Combine(_root, "c"))]));
        // "old*" is matched against folder names directly under p, so old1 is removed and keep
        // stays. Together with the single delete and the bag delete, this leaves only p at the
        // root.
        _assistant.DeleteDirectories(_assistant.GetDirectory(Path.Combine(_root, "p")), "old*");

        Assert.Equal(["p"], Directory.GetDirectories(_root).Select(Path.GetFileName));
        Assert.Equal(["keep"], Directory.GetDirectories(Path.Combine(_root, "p")).Select(Path.GetFileName));
    }

    [Fact]
    public void LocatesDownloads()
    {
        var id = Guid.NewGuid();
        var version = new Version(1, 2, 3);
        var url = new Uri("https://example.test/files/agent.zip");

        Assert.Equal(Path.Combine(_root, "Downloads", "f.zip"), _assistant.GetDownloadFile("f.zip").FullName);
        // The file name is the id in "N" format (32 hex digits, no hyphens) plus the extension of
        // the URL's path, under Downloads/code/version, where Version(1, 2, 3) prints as 1.2.3.
        Assert.Equal(
            Path.Combine(_root, "Downloads", "AG", "1.2.3", $"{id:N}.zip"),
            _assistant.GetDownloadFile(id, "AG", version, url).FullName);
        // The relative Uri resolves to .../files/agent.zip?sig=a.b. The expected name still ends
        // in ".zip", so the extension comes from the path and not from the ".b" in the query.
        Assert.Equal(
            Path.Combine(_root, "Downloads", "AG", "1.2.3", $"{id:N}.zip"),
            _assistant.GetDownloadFile(id, "AG", version, new Uri(url, "agent.zip?sig=a.b")).FullName);
        // With an explicit name, the name is used as given and the URL plays no part in it.
        Assert.Equal(
            Path.Combine(_root, "Downloads", "AG", "1.2.3", "named.bin"),
            _assistant.GetDownloadFile("AG", version, url, "named.bin").FullName);
    }

    [Fact]
    public void LocatesLogFiles()
    {
        // With no arguments, the log name must parse as a GUID and end in ".log".
        var generated = _assistant.GetLogFile();

        Assert.Equal(Path.Combine(_root, "Logs"), generated.DirectoryName);
        Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(generated.Name), out _));
        Assert.Equal(".log", generated.Extension);
        // "run-{0}.log" with 7 gives run-7.log, so the arguments fill the format placeholders.
        Assert.Equal(Path.Combine(_root, "Logs", "run-7.log"), _assistant.GetLogFile("run-{0}.log", 7).FullName);
    }

    [Fact]
    public void LocatesMaintenanceFiles()
    {
        // TempDirectoryRetriever puts Scripts and Cli directly under the root, so these paths
        // differ from the example's Maintenance folders.
        Assert.Equal(Path.Combine(_root, "Scripts", "fix.ps1"), _assistant.GetMaintenanceScript("fix.ps1").FullName);
        Assert.Equal(Path.Combine(_root, "Cli", "fix.exe"), _assistant.GetMaintenanceCommand("fix.exe").FullName);
    }

    [Fact]
    public void GetsVersions()
    {
        var assembly = typeof(FileAssistant).Assembly;

        // ToString(3) keeps major, minor and build, and throws if the version has fewer parts.
        Assert.Equal("1.0.0", _assistant.GetAssemblyVersion().ToString(3));
        Assert.Equal(
            assembly.GetName().Version!.ToString(),
            _assistant.GetFileVersionInfo(assembly.Location).FileVersion);
    }

    [Fact]
    public async Task MissingFilesAndFoldersAreNoError()
    {
        var missing = Path.Combine(_root, "missing");

        // Reading a missing file must give an empty array, not an exception. The deletes below
        // pass only if none of them throws for a missing file or folder.
        Assert.Empty(await _assistant.ReadFileAsync(Path.Combine(missing, "a.bin")));
        _assistant.DeleteFile(_assistant.GetFile(Path.Combine(missing, "a.bin")));
        _assistant.DeleteFiles(_assistant.GetDirectory(missing));
        _assistant.DeleteDirectory(_assistant.GetDirectory(missing));
        _assistant.DeleteDirectories(_assistant.GetDirectory(missing));
    }

    [Fact]
    public void AgeFilterKeepsNewerFilesAndFolders()
    {
        // The file's time is set two days back, beyond the one-day maximumAge, so only new.txt
        // survives.
        File.SetLastWriteTime(Write("f/old.txt"), DateTime.Now.AddDays(-2));
        Write("f/new.txt");
        Write("d/old/x.txt");
        // The folder's time is set after x.txt is written inside it, because creating the file
        // would otherwise bump the folder back to now.
        Directory.SetLastWriteTime(Path.Combine(_root, "d", "old"), DateTime.Now.AddDays(-2));
        Write("d/new/x.txt");

        _assistant.DeleteFiles(_assistant.GetDirectory(Path.Combine(_root, "f")), maximumAge: TimeSpan.FromDays(1));
        _assistant.DeleteDirectories(_assistant.GetDirectory(Path.Combine(_root, "d")), maximumAge: TimeSpan.FromDays(1));

        Assert.Equal(["new.txt"], Directory.GetFiles(Path.Combine(_root, "f")).Select(Path.GetFileName));
        Assert.Equal(["new"], Directory.GetDirectories(Path.Combine(_root, "d")).Select(Path.GetFileName));
    }

    [Fact]
    public void RecursiveCleanDeletesFolderOnlyWhenEmpty()
    {
        Write("d/a.txt");
        Write("d/sub/b.txt");
        Write("k/a.txt");
        Write("k/sub/keep.log");

        // In d every file goes and the emptied folders go with it, d included. In k, keep.log does
        // not match "*.txt", so k/sub is not empty and k stays.
        _assistant.DeleteFiles(_assistant.GetDirectory(Path.Combine(_root, "d")), recursive: true, deleteDirectoryIfEmpty: true);
        _assistant.DeleteFiles(_assistant.GetDirectory(Path.Combine(_root, "k")), "*.txt", recursive: true, deleteDirectoryIfEmpty: true);

        Assert.False(Directory.Exists(Path.Combine(_root, "d")));
        Assert.Equal(["keep.log"], Directory.GetFiles(Path.Combine(_root, "k"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }

    [Fact]
    public async Task RefusesEmptyPathContentsNameAndUrlWithoutExtension()
    {
        // Assert.Throws matches the exact type, so a subclass of ArgumentException would fail
        // these checks. The URL's last segment "agent" has no extension to name the file.
        Assert.Throws<ArgumentException>(() => _assistant.GetFile(""));
        await Assert.ThrowsAsync<ArgumentException>(() => _assistant.WriteFileAsync([], Path.Combine(_root, "a.bin")));
        Assert.Throws<ArgumentException>(() => _assistant.GetMaintenanceScript(" "));
        Assert.Throws<ArgumentException>(
            () => _assistant.GetDownloadFile(Guid.NewGuid(), "AG", new Version(1, 0), new Uri("https://example.test/agent")));
        // Confirms that the refused empty write left no file behind.
        Assert.False(File.Exists(Path.Combine(_root, "a.bin")));
    }

    private sealed class TempDirectoryRetriever(string root) : IDirectoryRetriever
    {
        private readonly FileSystem _fileSystem = new();

        /// <summary>
        /// Only builds the directory object and never creates it on disk.
        /// </summary>
        private IDirectoryInfo At(params string[] parts) =>
            _fileSystem.DirectoryInfo.New(Path.Combine([root, .. parts]));

        public IDirectoryInfo GetDownloadsDirectory() => At("Downloads");

        public IDirectoryInfo GetDownloadsDirectory(string code, Version version) =>
            At("Downloads", code, version.ToString());

        public IDirectoryInfo GetLogsDirectory() => At("Logs");

        public IDirectoryInfo GetMaintenanceCliDirectory() => At("Cli");

        public IDirectoryInfo GetMaintenanceScriptsDirectory() => At("Scripts");
    }

    private sealed class ZipCompressionManager : ICompressionManager
    {
        public void ExtractZipToDirectory(IFileInfo file, IDirectoryInfo directory, bool overwriteFiles) =>
            ZipFile.ExtractToDirectory(file.FullName, directory.FullName, overwriteFiles);
    }
}
