using System.Collections.Concurrent;
using System.IO.Abstractions;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Polly.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.FieldComponentLibrary.Polly.Services;

/// <summary>
///     Class supporting file system activities of the field agent service.
/// </summary>
[ObfuscateTo("FileAssistant")]
public class FileAssistant : IFileAssistant
{
    private readonly ICompressionManager _compressionManager;
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly IFileSystem _fileSystemAccessor;
    private readonly ILogger<FileAssistant> _logger;
    private readonly IRetryPolicies _retryPolicies;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="compressionManager">
    ///     <see cref="ICompressionManager" />
    /// </param>
    /// <param name="directoryRetriever">
    ///     <see cref="IDirectoryRetriever" />
    /// </param>
    /// <param name="fileSystemAccessor">
    ///     <see cref="IFileSystem" />
    /// </param>
    /// <param name="retryPolicies">
    ///     <see cref="IRetryPolicies" />
    /// </param>
    /// <param name="timeProvider">
    ///     <see cref="TimeProvider" />
    /// </param>
    /// <param name="logger">
    ///     <see cref="ILogger{TCategoryName}" />
    /// </param>
    public FileAssistant(
        ICompressionManager compressionManager,
        IDirectoryRetriever directoryRetriever,
        IFileSystem fileSystemAccessor,
        IRetryPolicies retryPolicies,
        TimeProvider timeProvider,
        ILogger<FileAssistant> logger)
    {
        // Each guard throws at construction, so a missing dependency fails immediately rather than
        // on first use.
        _compressionManager = compressionManager.MustNotBeNull();
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _retryPolicies = retryPolicies.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
    }
    
    /// <summary>
    ///     A file is copied to the target file.
    /// </summary>
    /// <param name="sourceFile">
    ///     <see cref="IFileInfo" />
    /// </param>
    /// <param name="destinationFile">
    ///     <see cref="IFileInfo" />
    /// </param>
    /// <param name="overwrite">
    ///     Value indicating if the file being copied into can be
    ///     overwritten.
    /// </param>
    /// <param name="createDirectory">
    ///     Value indicating if the directory into which the file is copied should
    ///     be created if it doesn't already exist. 
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo CopyFile(
        IFileInfo sourceFile,
        IFileInfo destinationFile,
        bool overwrite = true,
        bool createDirectory = true)
    {
        sourceFile.MustNotBeNull();
        destinationFile.MustNotBeNull();
        
        // Directory is null for a root path. With createDirectory false, a missing directory is
        // left for the copy to fail on.
        if (createDirectory && destinationFile.Directory != null && destinationFile.Directory.Exists == false)
        {
            _logger.LogDebug("Creating destination directory \"{directory}\".", destinationFile.Directory.FullName);
            destinationFile.Directory.Create();
        }
        
        _logger.LogDebug(
            "Copying file \"{sourceFile}\" to \"{destinationFile}\".",
            sourceFile.FullName,
            destinationFile.FullName);
        
        _fileSystemAccessor.File.Copy(
            sourceFile.FullName,
            destinationFile.FullName,
            overwrite);

        // A new IFileInfo is returned instead of destinationFile, whose cached state may predate
        // the copy.
        return GetFile(destinationFile.FullName);
    }

    /// <summary>
    ///     Contents of a file are copied to the target file.
    /// </summary>
    /// <param name="source">
    ///     <see cref="IFileInfo" />
    /// </param>
    /// <param name="destination">
    ///     <see cref="IFileInfo" />
    /// </param>
    /// <param name="cancellationToken">
    ///     <see cref="CancellationToken" />
    /// </param>
    public async Task CopyFileContentsAsync(IFileInfo source, IFileInfo destination, CancellationToken cancellationToken = default)
    {
        source.MustNotBeNull();
        destination.MustNotBeNull();

        _logger.LogDebug("Copying contents of {source} into {destination}.", source.Name, destination.Name);
        // The whole source is read into memory as lines. Line endings are therefore rewritten with
        // the platform newline, and a newline always follows the last line.
        var contents = await _fileSystemAccessor.File.ReadAllLinesAsync(source.FullName, cancellationToken);
        // Refresh so an existing destination is appended to rather than replaced; a stale Exists
        // of false would overwrite it.
        destination.Refresh();
        if (destination.Exists)
        {
            await _fileSystemAccessor.File.AppendAllLinesAsync(
                destination.FullName, 
                contents, 
                System.Text.Encoding.UTF8, 
                cancellationToken);
        }
        else
        {
            await _fileSystemAccessor.File.WriteAllLinesAsync(
                destination.FullName, 
                contents, 
                System.Text.Encoding.UTF8, 
                cancellationToken);
        }
    }

    /// <summary>
    ///     Copy files matching supplied criteria to another directory.  
    /// </summary>
    /// <param name="sourceDirectory">
    ///     <see cref="IDirectoryInfo" />
    /// </param>
    /// <param name="destinationDirectory">
    ///     <see cref="IDirectoryInfo" />
    /// </param>
    /// <param name="searchPattern">
    ///     The search string to match names.
    /// </param>
    /// <param name="searchOption">
    ///     <see cref="SearchOption" />
    /// </param>
    /// <param name="overwrite">
    ///     Value indicating if files being copied can be overwritten if they
    ///     already exist, default is <c>True</c>.
    /// </param>
    /// <param name="createDirectory">
    ///     Value indicating if the directory into which the files are copied should
    ///     be created if it doesn't already exist. 
    /// </param>
    /// <returns>
    ///     <see cref="IList{T}" /> being a list of <see cref="IFileInfo" />.
    /// </returns>
    public IList<IFileInfo> CopyFiles(
        IDirectoryInfo sourceDirectory,
        IDirectoryInfo destinationDirectory,
        string searchPattern = "",
        SearchOption searchOption = SearchOption.TopDirectoryOnly,
        bool overwrite = true,
        bool createDirectory = true)
    {
        sourceDirectory.MustNotBeNull();
        destinationDirectory.MustNotBeNull();

        var destinationFiles = new List<IFileInfo>();

        var files = sourceDirectory.GetFiles(searchPattern, searchOption);
        // An empty match returns an empty list before the destination is touched, so no directory
        // is created.
        if (files.Length == 0)
        {
            _logger.LogDebug(
                "There are no files in the source directory \"{directory}\" matching the search pattern \"{searchPattern}\".",
                sourceDirectory.FullName,
                searchPattern);
            return destinationFiles;
        }

        // Refresh so Exists reflects the disk rather than a value cached when the object was
        // built.
        destinationDirectory.Refresh();
        if (createDirectory && destinationDirectory.Exists == false)
        {
            _logger.LogDebug("Creating destination directory \"{directory}\".", destinationDirectory.FullName);
            destinationDirectory.Create();
        }
        
        foreach (var file in files)
        {
            // Only the file name is kept. With SearchOption.AllDirectories, files sharing a name
            // in different sub-directories therefore land on the same destination path. With
            // overwrite true the last one copied wins; with overwrite false the copy throws, and
            // files already copied stay in place.
            var destinationFile = _fileSystemAccessor.Path.Combine(destinationDirectory.FullName, file.Name);
            _logger.LogDebug(
                "Moving file \"{sourceFile}\" to \"{destinationFile}\".",
                file.FullName,
                destinationFile);
            
            _fileSystemAccessor.File.Copy(file.FullName, destinationFile, overwrite);
            destinationFiles.Add(GetFile(destinationFile));
        }

        return destinationFiles;
    }
    
    /// <summary>
    ///     Delete those directories matching the supplied criteria.
    /// </summary>
    /// <param name="directory">
    ///     <see cref="IDirectoryInfo" />.
    /// </param>
    /// <param name="searchPattern">
    ///     The search string to match names.
    /// </param>
    /// <param name="maximumAge">
    ///     <see cref="TimeSpan" />
    /// </param>
    public void DeleteDirectories(IDirectoryInfo directory, string? searchPattern = null, TimeSpan? maximumAge = default)
    {
        directory.MustNotBeNull();
        
        directory.Refresh();
        if (directory.Exists == false)
        {
            _logger.LogTrace(
                "Cannot delete sub-directories of directory \"{directory}\" as it does not exist.", directory.FullName);
            return;
        }

        var subDirectories = string.IsNullOrEmpty(searchPattern)
            ? directory.EnumerateDirectories()
            : directory.EnumerateDirectories(searchPattern);
        // Same cut-off rule as in DeleteFiles: with now 12:00 and maximumAge 2 hours, a
        // sub-directory last written after 10:00 is kept. Without maximumAge every matching
        // sub-directory is deleted.
        var maxAge = maximumAge.HasValue
            ? _timeProvider.GetUtcNow().LocalDateTime.Subtract(maximumAge.Value)
            : default(DateTime?);
        foreach (var subDirectory in subDirectories)
        {
            // Each sub-directory is guarded on its own, so a failure reading its timestamp is
            // logged and the loop moves on to the next one.
            try
            {
                if (maxAge.HasValue && subDirectory.LastWriteTime > maxAge)
                {
                    continue;
                }
                
                DeleteDirectory(subDirectory);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "An error occurred while deleting the directory \"{directory}\"", subDirectory);
            }
        }
    }

    /// <summary>
    ///     Delete the supplied directories.
    /// </summary>
    /// <param name="directories">
    ///     List of <see cref="IDirectoryInfo" >directoryInfo</see> objects.
    /// </param>
    public void DeleteDirectories(ConcurrentBag<IDirectoryInfo> directories)
    {
        directories.MustNotBeNull();
        
        // This drains the caller's bag, which is empty when the method returns. TryTake can fail
        // if another thread takes the last item between the check and the take, so the loop just
        // rechecks IsEmpty. Items come out in no defined order.
        while (directories.IsEmpty == false)
        {
            if (directories.TryTake(out var directory))
            {
                DeleteDirectory(directory);
            }
        }
    }

    /// <summary>
    ///     Delete a directory and all its contents.
    /// </summary>
    /// <param name="directory">
    ///     <see cref="IDirectoryInfo" />.
    /// </param>
    public void DeleteDirectory(IDirectoryInfo directory)
    {
        directory.MustNotBeNull();
        
        try
        {
            // Refresh drops any cached state so the existence check reflects the disk now, not
            // when the object was created.
            directory.Refresh();
            if (directory.Exists == false)
            {
                _logger.LogTrace("Cannot delete directory \"{directory}\" as it does not exist.", directory.FullName);
                return;
            }

            // The recursive delete runs under the delete retry policy. Once retries are exhausted
            // the exception reaches the catch below and is only logged, so callers never see a
            // failed delete.
            _retryPolicies.FileSystemDeleteRetryPolicy.Execute(() =>
            {
                directory.Delete(true);
            });
            
            _logger.LogTrace("Deleted directory \"{directory}\"", directory.FullName);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "An error occurred while deleting the directory \"{directory}\"", directory.FullName);
        }
    }

    /// <summary>
    ///     Delete a file.
    /// </summary>
    /// <param name="directory">
    ///     <see cref="IDirectoryInfo" />.
    /// </param>
    /// <param name="fileName">
    ///     The <see cref="string" /> name of the file.
    /// </param>
    public void DeleteFile(IDirectoryInfo directory, string fileName)
    {
        directory.MustNotBeNull();
        fileName.MustNotBeNullOrEmpty();
        
        var fileToBeDeleted = GetFile(directory, fileName);
        // A missing file is only traced, so this never fails for a file that is already gone.
        DeleteFile(fileToBeDeleted);
    }

    /// <summary>
    ///     Delete the supplied file.
    /// </summary>
    /// <param name="file">
    ///     <see cref="IFileInfo" /> object.
    /// </param>
    public void DeleteFile(IFileInfo file)
    {
        file.MustNotBeNull();
        
        try
        {
            file.Refresh();
            if (file.Exists == false)
            {
                _logger.LogTrace("Cannot delete file \"{file}\" as it does not exist.", file.FullName);
                return;
            }

            // Same rule as DeleteDirectory: the delete runs under the retry policy, and a final
            // failure is only logged.
            _retryPolicies.FileSystemDeleteRetryPolicy.Execute(file.Delete);
            _logger.LogTrace("Deleted file \"{file}\"", file.FullName);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "An error occurred while deleting the file \"{file}\"", file.FullName);
        }
    }

    /// <summary>
    ///     Delete the supplied files.
    /// </summary>
    /// <param name="files">
    ///     List of <see cref="IFileInfo" >file</see> objects.
    /// </param>
    public void DeleteFiles(ConcurrentBag<IFileInfo> files)
    {
        files.MustNotBeNull();
        
        // Same draining rule as for directories: the caller's bag is emptied, and a failed TryTake
        // just loops back to the IsEmpty check.
        while (files.IsEmpty == false)
        {
            if (files.TryTake(out var file))
            {
                DeleteFile(file);
            }
        }
    }

    /// <summary>
    ///     Delete files in the supplied directory and all sub-directories matching
    ///     the supplied criteria.
    /// </summary>
    /// <param name="directory">
    ///     <see cref="IDirectoryInfo" />.
    /// </param>
    /// <param name="searchPattern">
    ///     The search string to match names.
    /// </param>
    /// <param name="maximumAge">
    ///     <see cref="TimeSpan" />
    /// </param>
    /// <param name="recursive">
    ///     Value indicating if the files will be deleted in sub-directories too.
    /// </param>
    /// <param name="deleteDirectoryIfEmpty">
    ///     Value indicating if the specified directory will be deleted if all files
    ///     and sub-directories have been deleted.
    /// </param>
    /// <remarks>
    ///     <para>
    ///         When <paramref name="recursive" /> is <c>True</c> and 
    ///         <paramref name="deleteDirectoryIfEmpty" /> is
    ///         <c>True</c> then at the end of the deletion process and
    ///         work being done in sub-directories, and no files and sub-
    ///         directories are left in the supplied directory then it will
    ///         ALSO be deleted.
    ///     </para>
    ///     <para>
    ///         Essentially, that is, delete all files in the supplied directory
    ///         and all sub-directories and then delete the supplied directory.
    ///     </para>
    ///     <para>
    ///         When in doubt set the <paramref name="recursive" /> and
    ///         <paramref name="deleteDirectoryIfEmpty" /> properties to
    ///         <c>False</c> as the regular behaviour is to delete the files in
    ///         the supplied directory only.
    ///     </para>
    /// </remarks>
    public void DeleteFiles(
        IDirectoryInfo directory,
        string? searchPattern = null,
        TimeSpan? maximumAge = default,
        bool recursive = false,
        bool deleteDirectoryIfEmpty = false)
    {
        directory.MustNotBeNull();
        
        directory.Refresh();
        if (directory.Exists == false)
        {
            _logger.LogTrace(
                "Cannot delete files in directory \"{directory}\" as it does not exist.", directory.FullName);
            return;
        }
        
        var files = string.IsNullOrEmpty(searchPattern)
            ? directory.EnumerateFiles()
            : directory.EnumerateFiles(searchPattern);
        // The cut-off is taken in local time to match LastWriteTime, which is local. Example: now
        // 12:00 and maximumAge 2 hours give a cut-off of 10:00. A file last written at 10:30 is
        // kept, while one written at 09:00 or exactly 10:00 is deleted. Without maximumAge every
        // matching file is deleted.
        var maxAge = maximumAge.HasValue
            ? _timeProvider.GetUtcNow().LocalDateTime.Subtract(maximumAge.Value)
            : default(DateTime?);
        foreach (var file in files)
        {
            try
            {
                if (maxAge.HasValue && file.LastWriteTime > maxAge)
                {
                    continue;
                }

                DeleteFile(file);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "An error occurred while deleting the file \"{file}\"", file);
            }
        }

        // Sub-directories are processed before the emptiness check below, and they receive
        // deleteDirectoryIfEmpty too. Emptied sub-directories are therefore removed first, and the
        // parent can then count as empty. With recursive false, a parent that holds any
        // sub-directory is never deleted.
        if (recursive)
        {
            foreach (var subDirectory in directory.EnumerateDirectories())
            {
                DeleteFiles(
                    subDirectory,
                    searchPattern,
                    maximumAge,
                    recursive,
                    deleteDirectoryIfEmpty);
            }
        }
        
        if (deleteDirectoryIfEmpty == false)
        {
            return;
        }

        // The emptiness test counts every remaining file, not only those matching searchPattern or
        // older than maximumAge. One non-matching or recent file keeps the directory. Both
        // enumerations run afresh here, after the deletions above.
        var subDirectories = directory.EnumerateDirectories();
        if (directory.EnumerateFiles().Any() || subDirectories.Any())
        {
            return;
        }

        DeleteDirectory(directory);
    }

    /// <summary>
    ///     Unzip the supplied <see cref="IFileInfo" /> in the supplied
    ///     <see cref="IDirectoryInfo" />.  
    /// </summary>
    /// <param name="file">
    ///     <see cref="IFileInfo" /> to be unzipped.
    /// </param>
    /// <param name="directory">
    ///     <see cref="IDirectoryInfo" /> to extract the unzipped files into.
    /// </param>
    /// <param name="overwriteFiles">
    ///     Value indicating if files that are being unzipped can overwrite
    ///     existing files in the supplied directory.   
    /// </param>
    /// <returns>
    ///     <see cref="IDirectoryInfo" />
    /// </returns>
    /// <remarks>
    ///     If the <paramref name="directory" /> is <c>$Null</c>, then it
    ///     is assumed the unzipping is to take place in a directory specifically
    ///     created to do the extraction activity.
    /// </remarks>
    public IDirectoryInfo ExtractFile(IFileInfo file, IDirectoryInfo? directory = null, bool overwriteFiles = true)
    {
        file.MustNotBeNull();
        // With no directory given, extraction goes into a new, uniquely named sub-directory of
        // downloads. The returned directory is the only way the caller learns where that is, and
        // it is left in place afterwards.
        directory ??= GetDownloadDirectory();

        _logger.LogDebug(
            "Extracting from file \"{file}\" to directory \"{directory}\". Overwrite files is {overwrite}",
            file.FullName,
            directory.FullName,
            overwriteFiles);

        _compressionManager.ExtractZipToDirectory(file, directory, overwriteFiles);
        
        _logger.LogDebug(
            "Successfully extracted file \"{file}\" to directory \"{directory}\"",
            file.FullName,
            directory.FullName);
        return directory;
    }

    /// <summary>
    ///     Gets the version of the executing assembly.
    /// </summary>
    /// <returns>
    ///     <see cref="Version" />
    /// </returns>
    public Version GetAssemblyVersion()
    {
        // The executing assembly is the one holding this class, not the application's entry
        // assembly.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        try
        {
            // ProductVersion can carry a suffix such as "1.2.3+build" or "1.2.3-beta", which
            // Version.TryParse rejects. In that case, or when reading the file version throws, the
            // assembly version below is used instead.
            if (Version.TryParse(
                    _fileSystemAccessor.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion,
                    out var result))
            {
                return result;
            }
        }
        catch (Exception)
        {
            // Swallow and we will pick up the version in the assembly before
            // exiting the method. 
        }
        
        // Only reached when the file version is missing or unparsable; a null assembly version is
        // reported as ArgumentNullException.
        return assembly.GetName().Version ?? throw new ArgumentNullException(
            nameof(assembly),
            "Application version was not supplied and could not be determined.");
    }

    /// <summary>
    ///     Get a directory based on the supplied path.
    /// </summary>
    /// <param name="fullDirectoryPath">
    ///     The full path of the directory.
    /// </param>
    /// <returns>
    ///     <see cref="IDirectoryInfo" />
    /// </returns>
    public IDirectoryInfo GetDirectory(string fullDirectoryPath)
    {
        fullDirectoryPath.MustNotBeNullOrEmpty();

        return _fileSystemAccessor.DirectoryInfo.New(fullDirectoryPath);
    }

    private IDirectoryInfo GetDownloadDirectory()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call yields a distinct
        // folder name. The folder is created at once so the extraction target exists.
        var directory = GetDirectory(
            _fileSystemAccessor.Path.Combine(
                _directoryRetriever.GetDownloadsDirectory().FullName,
                Guid.NewGuid().ToString("N")));
        directory.Create();
        return directory;
    }

    /// <summary>
    ///     Simple method to get a log <see cref="IFileInfo" />.
    /// </summary>
    /// <param name="format">
    ///     Compound format <see cref="string" />.
    /// </param>
    /// <param name="args">
    ///     An <see cref="object" /> array.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    /// <remarks>
    ///     If no <paramref name="format" /> is supplied then a GUID
    ///     is used which means no logs files will "clash".
    /// </remarks>
    public IFileInfo GetLogFile(string format = "", params object[] args)
    {
        // An empty format ignores args and names the file with a hyphenated GUID plus ".log", so
        // names never repeat. Otherwise string.Format throws FormatException when a placeholder
        // index exceeds the supplied args.
        return GetFile(
            _directoryRetriever.GetLogsDirectory(),
            string.IsNullOrEmpty(format) ? $"{Guid.NewGuid()}.log" : string.Format(format, args));
    }
    
    /// <summary>
    ///     Get an <see cref="IFileInfo" /> file for the supplied file in the
    ///     <see cref="Constants.MaintenanceCliDirectory" />.
    /// </summary>
    /// <param name="fileName">
    ///     This should just be the name of the file, no the path.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetMaintenanceCommand(string fileName)
    {
        // Whitespace-only names are rejected here, a stricter check than GetFile, which only
        // rejects empty names.
        fileName.MustNotBeNullOrWhiteSpace();
        
        return GetFile(_directoryRetriever.GetMaintenanceCliDirectory(), fileName);
    }

    /// <summary>
    ///     Gets an <see cref="IFileInfo" /> file for the supplied file in the
    ///     <see cref="Constants.MaintenanceScriptsDirectory" />.
    /// </summary>
    /// <param name="fileName">
    ///     This should just be the name of the file, no the path.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetMaintenanceScript(string fileName)
    {
        // Whitespace-only names are rejected before the maintenance scripts directory is looked
        // up.
        fileName.MustNotBeNullOrWhiteSpace();
        
        return GetFile(_directoryRetriever.GetMaintenanceScriptsDirectory(), fileName);
    }

    /// <summary>
    ///     Move files matching supplied criteria to another directory.  
    /// </summary>
    /// <param name="sourceDirectory">
    ///     <see cref="IDirectoryInfo" />
    /// </param>
    /// <param name="destinationDirectory">
    ///     <see cref="IDirectoryInfo" />
    /// </param>
    /// <param name="searchPattern">
    ///     The search string to match names.
    /// </param>
    /// <param name="searchOption">
    ///     <see cref="SearchOption" />
    /// </param>
    /// <param name="overwrite">
    ///     Value indicating if files being moved can be overwritten if they
    ///     already exist, default is <c>True</c>.
    /// </param>
    /// <param name="createDirectory">
    ///     Value indicating if the directory into which the files are moved should
    ///     be created if it doesn't already exist. 
    /// </param>
    /// <returns>
    ///     <see cref="IList{T}" /> being a list of <see cref="IFileInfo" />.
    /// </returns>
    public IList<IFileInfo> MoveFiles(
        IDirectoryInfo sourceDirectory,
        IDirectoryInfo destinationDirectory,
        string searchPattern = "",
        SearchOption searchOption = SearchOption.TopDirectoryOnly,
        bool overwrite = true,
        bool createDirectory = true)
    {
        sourceDirectory.MustNotBeNull();
        destinationDirectory.MustNotBeNull();

        var destinationFiles = new List<IFileInfo>();

        var files = sourceDirectory.GetFiles(searchPattern, searchOption);
        // An empty match returns an empty list without creating the destination directory.
        if (files.Length == 0)
        {
            _logger.LogDebug(
                "There are no files in the source directory \"{directory}\" matching the search pattern \"{searchPattern}\".",
                sourceDirectory.FullName,
                searchPattern);
            return destinationFiles;
        }

        destinationDirectory.Refresh();
        if (createDirectory && destinationDirectory.Exists == false)
        {
            _logger.LogDebug("Creating destination directory \"{directory}\".", destinationDirectory.FullName);
            destinationDirectory.Create();
        }
        
        foreach (var file in files)
        {
            // Only the file name is kept, so same-named files from different sub-directories
            // collide at the destination. If a move throws, the files moved before it stay at the
            // destination and are not returned.
            var destinationFile = _fileSystemAccessor.Path.Combine(destinationDirectory.FullName, file.Name);
            _logger.LogDebug(
                "Moving file \"{sourceFile}\" to \"{destinationFile}\".",
                file.FullName,
                destinationFile);
            
            _fileSystemAccessor.File.Move(file.FullName, destinationFile, overwrite);
            destinationFiles.Add(GetFile(destinationFile));
        }

        return destinationFiles;
    }

    /// <summary>
    ///     Gets an <see cref="byte" /> array containing the contents of the
    ///     supplied file.
    /// </summary>
    /// <param name="pathAndFilename">
    ///     A <see cref="string" /> containing the fully qualified
    ///     filename the <see cref="byte" /> array contents are going to be
    ///     read from.
    /// </param>
    /// <param name="cancellationToken">
    ///     <see cref="CancellationToken" />
    /// </param>
    public async Task<byte[]> ReadFileAsync(string pathAndFilename, CancellationToken cancellationToken = default)
    {
        pathAndFilename.MustNotBeNullOrWhiteSpace();
        
        _logger.LogTrace("Reading file {Filename}", pathAndFilename);
        // A missing file yields an empty array rather than an exception, so callers cannot tell it
        // apart from an empty file.
        if (GetFile(pathAndFilename).Exists == false)
        {
            _logger.LogTrace("File {Filename} does not exist", pathAndFilename);
            return Array.Empty <byte>();
        }

        return await _fileSystemAccessor.File.ReadAllBytesAsync(pathAndFilename, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Writes a <see cref="byte" /> array to the supplied filename.
    /// </summary>
    /// <param name="contents">
    ///     <see cref="byte" /> array containing the details to be written to
    ///     the supplied filename.
    /// </param>
    /// <param name="pathAndFilename">
    ///     A <see cref="string" /> containing the fully qualified
    ///     filename the <see cref="byte" /> array contents are going to be
    ///     written to.
    /// </param>
    /// <param name="cancellationToken">
    ///     <see cref="CancellationToken" />
    /// </param>
    public async Task WriteFileAsync(byte[] contents, string pathAndFilename, CancellationToken cancellationToken = default)
    {
        // Empty contents are rejected, so this cannot be used to truncate a file; an existing file
        // is replaced in full.
        contents.MustNotBeNullOrEmpty();
        pathAndFilename.MustNotBeNullOrWhiteSpace();

        _logger.LogTrace("Writing file {Filename}", pathAndFilename);
        await _fileSystemAccessor.File.WriteAllBytesAsync(pathAndFilename, contents, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Writes a <see cref="byte" /> array to the supplied
    ///     <see cref="IFileInfo" /> object.
    /// </summary>
    /// <param name="contents">
    ///     <see cref="byte" /> array containing the details to be written to
    ///     the supplied filename.
    /// </param>
    /// <param name="file">
    ///     <see cref="IFileInfo" />
    /// </param>
    /// <param name="cancellationToken">
    ///     <see cref="CancellationToken" />
    /// </param>
    public async Task WriteFileAsync(byte[] contents, IFileInfo file, CancellationToken cancellationToken = default)
    {
        contents.MustNotBeNullOrEmpty();
        file.MustNotBeNull();

        await WriteFileAsync(contents, file.FullName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Get a file based on the supplied arguments.
    /// </summary>
    /// <param name="directory">
    ///     <see cref="IDirectoryInfo" />
    /// </param>
    /// <param name="fileName">
    ///     The <see cref="string" /> name of the file.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetFile(IDirectoryInfo directory, string fileName)
    {
        directory.MustNotBeNull();
        fileName.MustNotBeNullOrEmpty();

        // Path.Combine returns fileName unchanged when it is rooted, so an absolute fileName
        // points outside directory.
        return GetFile(_fileSystemAccessor.Path.Combine(directory.FullName, fileName));
    }

    /// <summary>
    ///     Get <see cref="IFileInfo" /> for the supplied file path.
    /// </summary>
    /// <param name="fullFilePath">
    ///     This should be the FULL path of the file, any relative paths will give
    ///     spurious results.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetFile(string fullFilePath)
    {
        fullFilePath.MustNotBeNullOrEmpty();
        
        // A relative path resolves against the process's current directory.
        return _fileSystemAccessor.FileInfo.New(fullFilePath);
    }
    
    /// <summary>
    ///     Retrieve a file stream for the supplied file name in the supplied mode.
    /// </summary>
    /// <param name="fileName">
    ///     A <see cref="string" /> containing the name of the file
    ///     for which a file stream object is required.
    /// </param>
    /// <param name="fileMode">
    ///     <see cref="FileMode" />
    /// </param>
    /// <param name="fileAccess">
    ///     <see cref="FileAccess" />
    /// </param>
    /// <returns>
    ///     <see cref="FileSystemStream" />
    /// </returns>
    public FileSystemStream GetFileStream(string fileName, FileMode fileMode, FileAccess fileAccess)
    {
        fileName.MustNotBeNullOrEmpty();
        
        // The caller owns the returned stream and must dispose it.
        return _fileSystemAccessor.FileStream.New(fileName, fileMode, fileAccess);
    }
    
    /// <summary>
    ///     Get an <see cref="IFileVersionInfo" /> object for the supplied file.
    /// </summary>
    /// <param name="fullFilePath">
    ///     This should be the FULL path of the file.
    /// </param>
    /// <returns>
    ///     <see cref="IFileVersionInfo" />
    /// </returns>
    public IFileVersionInfo GetFileVersionInfo(string fullFilePath)
    {
        fullFilePath.MustNotBeNullOrEmpty();
        
        return _fileSystemAccessor.FileVersionInfo.GetVersionInfo(fullFilePath);
    }

    /// <summary>
    ///     Gets an <see cref="IFileInfo" /> instance for a file of the supplied
    ///     name in the shared downloads directory.  
    /// </summary>
    /// <param name="fileName">
    ///     <see cref="string" /> name of the file.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetDownloadFile(string fileName)
    {
        fileName.MustNotBeNullOrWhiteSpace();

        return GetFile(_directoryRetriever.GetDownloadsDirectory(), fileName);
    }

    /// <summary>
    ///     Gets an <see cref="IFileInfo" /> instance for a file of the supplied
    ///     name in a sub-directory of the shared downloads directory.  
    /// </summary>
    /// <param name="id">
    ///     <see cref="Guid" /> identifier.
    /// </param>
    /// <param name="code">
    ///     A code representing the file.
    /// </param>
    /// <param name="version">
    ///     <see cref="Version" />
    /// </param>
    /// <param name="downloadUrl">
    ///     <see cref="Uri" /> for the file.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetDownloadFile(Guid id, string code, Version version, Uri downloadUrl)
    {
        // Guid.Empty is rejected; for the reference-type arguments MustNotBeDefault rejects null.
        id.MustNotBeDefault();
        code.MustNotBeNullOrEmpty();
        version.MustNotBeDefault();
        downloadUrl.MustNotBeDefault();
            
        // AbsolutePath leaves out query and fragment, so a path of "/pkg/tool.zip" gives ".zip"
        // even when a query follows. The file is then named with 32 hex digits plus ".zip". A URL
        // whose path has no extension is rejected.
        var extension = _fileSystemAccessor.Path.GetExtension(downloadUrl.AbsolutePath);
        extension.MustNotBeNullOrEmpty(nameof(downloadUrl));
        
        var directory = _directoryRetriever.GetDownloadsDirectory(code, version);
        return GetFile(directory, $"{id:N}{extension}");
    }
    
    /// <summary>
    ///     Gets an <see cref="IFileInfo" /> instance for a file of the supplied
    ///     name in a sub-directory of the shared downloads directory.  
    /// </summary>
    /// <param name="code">
    ///     A code representing the file.
    /// </param>
    /// <param name="version">
    ///     <see cref="Version" />
    /// </param>
    /// <param name="downloadUrl">
    ///     <see cref="Uri" /> for the file.
    /// </param>
    /// <param name="fileName">
    ///     <see cref="string" /> name of the file.
    /// </param>
    /// <returns>
    ///     <see cref="IFileInfo" />
    /// </returns>
    public IFileInfo GetDownloadFile(string code, Version version, Uri downloadUrl, string fileName)
    {
        code.MustNotBeNullOrEmpty();
        version.MustNotBeDefault();
        downloadUrl.MustNotBeDefault();
        fileName.MustNotBeNullOrEmpty();
        
        // Here the extension comes from the whole URI string, query included, and is only checked
        // for presence; the returned file keeps fileName as given.
        var extension = _fileSystemAccessor.Path.GetExtension(downloadUrl.ToString());
        extension.MustNotBeNullOrEmpty(nameof(downloadUrl));
        
        var directory = _directoryRetriever.GetDownloadsDirectory(code, version);
        return GetFile(directory, fileName);
    }
}
