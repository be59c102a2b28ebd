// Uses the library as its caller does: the caller's directory retriever and zip extraction, then
// extract, copy, write a log line and delete.
using System.IO.Abstractions;
using System.IO.Compression;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Polly.Interfaces;
using Ellera.FieldComponentLibrary.Polly.Services;
using Microsoft.Extensions.Logging;

// Drives the file assistant end to end on the real disk. It extracts the zip named on the command
// line, lists the extracted files, copies them into a Copied folder under the work folder, writes
// one timestamped line to a new log file, then deletes the extracted folder. The assistant is
// built from the WorkDirectoryRetriever and ZipCompressionManager below, the real FileSystem, the
// system clock and one RetryPolicies instance, and the program also uses that instance directly
// for the log write. The check short-circuits, so args[1] is read only when two arguments exist.
if (args.Length < 2 || !File.Exists(args[1]))
{
    Console.WriteLine("usage: dotnet run --project example -- <work folder> <zip file>");
    return 1;
}

// Made absolute so every folder built from it, and every printed path, does not depend on the
// current directory.
var workFolder = Path.GetFullPath(args[0]);
// Disposed when the top-level program returns, after the last log message.
using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var fileSystem = new FileSystem();
var retryPolicies = new RetryPolicies(loggerFactory.CreateLogger<IRetryPolicies>());
var assistant = new FileAssistant(
    new ZipCompressionManager(),
    new WorkDirectoryRetriever(fileSystem, workFolder),
    fileSystem,
    retryPolicies,
    TimeProvider.System,
    loggerFactory.CreateLogger<FileAssistant>());

var extracted = assistant.ExtractFile(assistant.GetFile(Path.GetFullPath(args[1])));
Console.WriteLine($"Extracted into {extracted.FullName}:");
foreach (var file in extracted.GetFiles("*", SearchOption.AllDirectories))
{
    Console.WriteLine($"  {file.FullName}");
}

var copied = assistant.CopyFiles(
    extracted, assistant.GetDirectory(Path.Combine(workFolder, "Copied")), "*", SearchOption.AllDirectories);
Console.WriteLine($"Copied {copied.Count} file(s) to {Path.Combine(workFolder, "Copied")}");

var logFile = assistant.GetLogFile();
// The lambda runs again on each retry, so a retried write builds a fresh timestamp and a fresh
// byte array.
await retryPolicies.FileAccessRetryPolicy.ExecuteAsync(() =>
    assistant.WriteFileAsync(Encoding.UTF8.GetBytes($"Example ran at {DateTimeOffset.Now:O}\n"), logFile));
Console.WriteLine($"Wrote log file {logFile.FullName}");

assistant.DeleteDirectory(extracted);
// Asks the file system instead of the extracted info object, whose Exists value can be cached from
// before the delete.
Console.WriteLine($"Deleted {extracted.FullName}: {!fileSystem.Directory.Exists(extracted.FullName)}");
return 0;

/// <summary>
///     The caller's folders, under the work folder, created when asked for.
/// </summary>
internal sealed class WorkDirectoryRetriever(IFileSystem fileSystem, string workFolder) : IDirectoryRetriever
{
    /// <summary>
    /// Creates the folder on every call, which does nothing when it already exists, so each getter
    /// returns an existing folder. For example, code "AG" and version 1.2.3 give
    /// workFolder/Downloads/AG/1.2.3.
    /// </summary>
    private IDirectoryInfo Created(params string[] parts)
    {
        var directory = fileSystem.DirectoryInfo.New(Path.Combine([workFolder, .. parts]));
        directory.Create();
        return directory;
    }

    public IDirectoryInfo GetDownloadsDirectory() => Created("Downloads");

    public IDirectoryInfo GetDownloadsDirectory(string code, Version version) =>
        Created("Downloads", code, version.ToString());

    public IDirectoryInfo GetLogsDirectory() => Created("Logs");

    public IDirectoryInfo GetMaintenanceCliDirectory() => Created("Maintenance", "Cli");

    public IDirectoryInfo GetMaintenanceScriptsDirectory() => Created("Maintenance", "Scripts");
}

/// <summary>
///     The caller's zip extraction.
/// </summary>
internal sealed class ZipCompressionManager : ICompressionManager
{
    /// <summary>
    /// overwriteFiles goes straight to ZipFile.ExtractToDirectory, which throws an IOException on a
    /// name clash when it is false.
    /// </summary>
    public void ExtractZipToDirectory(IFileInfo file, IDirectoryInfo directory, bool overwriteFiles) =>
        ZipFile.ExtractToDirectory(file.FullName, directory.FullName, overwriteFiles);
}
