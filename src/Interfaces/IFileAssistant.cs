using System.Collections.Concurrent;
using System.IO.Abstractions;

namespace Ellera.FieldComponentLibrary.Polly.Interfaces;

/// <summary>
///     Provides capability to perform common file-related functions
/// </summary>
public interface IFileAssistant
{
    /// <summary>
    ///     Gets a <see cref="IFileInfo" /> instance from a full file path.
    /// </summary>
    /// <param name="fullFilePath"></param>
    IFileInfo GetFile(string fullFilePath);

    /// <summary>
    ///     Gets a file stream for manipulation.
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="fileMode"></param>
    /// <param name="fileAccess"></param>
    FileSystemStream GetFileStream(string fileName, FileMode fileMode, FileAccess fileAccess);

    /// <summary>
    ///     Extracts the executable file from the zip file provided. If no directory is specified (<paramref name="directory" />
    ///     ) or the
    ///     specified directory does not exist, it will default to the location from where the executing assembly resides. If
    ///     no file
    ///     exists by the name prescribed, a <see cref="FileNotFoundException" /> exception will be thrown.
    /// </summary>
    /// <param name="file"></param>
    /// <param name="directory"></param>
    /// <param name="overwriteFiles">
    ///     Specifies a value indicating whether to overwrite existing files on the file system. If
    ///     set to true, files will be overwritten. Otherwise files on the file system will be left intact.
    /// </param>
    /// <returns>
    ///     The information for the containing directory. The directory name is the namespace of the executable file
    ///     contained within the zip file.
    /// </returns>
    IDirectoryInfo ExtractFile(IFileInfo file, IDirectoryInfo? directory = null, bool overwriteFiles = true);

    /// <summary>
    ///     Deletes the file for the current choice selection, if it exists.
    /// </summary>
    /// <param name="file"></param>
    void DeleteFile(IFileInfo file);

    /// <summary>
    ///     Copies the files within the source directory that match the search pattern to the destination directory.
    /// </summary>
    /// <param name="sourceDirectory"></param>
    /// <param name="destinationDirectory"></param>
    /// <param name="searchPattern">
    ///     A search pattern such as *.cs or Game*.dll. If not specified or NULL, will return all files
    /// </param>
    /// <param name="searchOption"></param>
    /// <param name="overwrite"></param>
    /// <param name="createDirectory"></param>
    IList<IFileInfo> CopyFiles(IDirectoryInfo sourceDirectory, IDirectoryInfo destinationDirectory,
        string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly,
        bool overwrite = true, bool createDirectory = true);

    /// <summary>
    ///     Moves the files within the source directory that match the search pattern to the destination directory.
    /// </summary>
    /// <param name="sourceDirectory"></param>
    /// <param name="destinationDirectory"></param>
    /// <param name="searchPattern">
    ///     A search pattern such as *.cs or Game*.dll. If not specified or NULL, will return all files
    /// </param>
    /// <param name="searchOption"></param>
    /// <param name="overwrite"></param>
    /// <param name="createDirectory"></param>
    IList<IFileInfo> MoveFiles(IDirectoryInfo sourceDirectory, IDirectoryInfo destinationDirectory,
        string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly,
        bool overwrite = true, bool createDirectory = true);

    /// <summary>
    ///     Gets a <see cref="IDirectoryInfo" /> object from a full directory path.
    /// </summary>
    /// <param name="fullDirectoryPath"></param>
    IDirectoryInfo GetDirectory(string fullDirectoryPath);

    /// <summary>
    ///     Gets the <see cref="IFileInfo" /> that relates to the log file for the current application.
    /// </summary>
    IFileInfo GetLogFile(string format = "", params object[] args);

    /// <summary>
    /// Gets the local file that relates to the specified file name.
    /// </summary>
    /// <param name="fileName"></param>
    IFileInfo GetDownloadFile(string fileName);

    /// <summary>
    /// Gets the local file that relates to the download item, if it exists.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="code"></param>
    /// <param name="version"></param>
    /// <param name="downloadUrl"></param>
    IFileInfo GetDownloadFile(Guid id, string code, Version version, Uri downloadUrl);

    /// <summary>
    /// Gets the local file that relates to the download item with the specified file name.
    /// </summary>
    /// <param name="code"></param>
    /// <param name="version"></param>
    /// <param name="downloadUrl"></param>
    /// <param name="fileName"></param>
    IFileInfo GetDownloadFile(string code, Version version, Uri downloadUrl, string fileName);

    /// <summary>
    ///     Gets a value indicating the version of the executing assembly.
    /// </summary>
    Version GetAssemblyVersion();

    /// <summary>
    /// Obtains information about a file, including its version information if available.
    /// </summary>
    /// <param name="fullFilePath"></param>
    IFileVersionInfo GetFileVersionInfo(string fullFilePath);

    /// <summary>
    /// Returns a new <see cref="IFileInfo"/> for the maintenance script file. 
    /// </summary>
    /// <param name="fileName"></param>
    IFileInfo GetMaintenanceScript(string fileName);

    /// <summary>
    /// Returns a new <see cref="IFileInfo"/> for the maintenance command file. 
    /// </summary>
    /// <param name="fileName"></param>
    IFileInfo GetMaintenanceCommand(string fileName);

    /// <summary>
    /// Gets a <see cref="IFileInfo"/> instance from a directory and the file name. 
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="fileName"></param>
    IFileInfo GetFile(IDirectoryInfo directory, string fileName);

    /// <summary>
    /// Deletes all files in a given directory. It can delete files based on criteria such as age of the file.
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="searchPattern"></param>
    /// <param name="maximumAge"></param>
    /// <param name="recursive"></param>
    /// <param name="deleteDirectoryIfEmpty"></param>
    void DeleteFiles(IDirectoryInfo directory, string? searchPattern = null, TimeSpan? maximumAge = null,
        bool recursive = false, bool deleteDirectoryIfEmpty = false);

    /// <summary>
    /// Deletes all files that exist within a collection.
    /// </summary>
    /// <param name="files"></param>
    void DeleteFiles(ConcurrentBag<IFileInfo> files);

    /// <summary>
    /// Deletes the specified file from the specified location.
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="fileName"></param>
    void DeleteFile(IDirectoryInfo directory, string fileName);

    /// <summary>
    /// Deletes a directory only when it is empty. 
    /// </summary>
    /// <param name="directory"></param>
    void DeleteDirectory(IDirectoryInfo directory);

    /// <summary>
    /// Deletes all specified directories if they are empty. 
    /// </summary>
    /// <param name="directories"></param>
    void DeleteDirectories(ConcurrentBag<IDirectoryInfo> directories);

    /// <summary>
    /// Deletes all subdirectories in the specified directory based on the search pattern. If no search pattern is provided, all subdirectories are deleted
    /// Deletes all subdirectories that are empty in the specified directory if the maximum age parameter is specified.
    /// Directories that are empty are deleted. 
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="searchPattern"></param>
    /// <param name="maximumAge"></param>
    void DeleteDirectories(IDirectoryInfo directory, string? searchPattern = null, TimeSpan? maximumAge = null);

    /// <summary>
    ///     Copies a file to a new location. If the <paramref name="destinationFile" /> already exists, it will be overwritten with a
    ///     newer version of the file.
    /// </summary>
    /// <param name="sourceFile"></param>
    /// <param name="destinationFile"></param>
    /// <param name="overwrite"></param>
    /// <param name="createDirectory"></param>
    IFileInfo CopyFile(IFileInfo sourceFile, IFileInfo destinationFile,
        bool overwrite = true, bool createDirectory = true);

    /// <summary>
    ///     Writes the specified byte stream to a file on disk.
    /// </summary>
    /// <param name="contents"></param>
    /// <param name="pathAndFilename"></param>
    /// <param name="cancellationToken"></param>
    Task WriteFileAsync(byte[] contents, string pathAndFilename, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the contents to the specified file.
    /// </summary>
    /// <param name="contents"></param>
    /// <param name="file"></param>
    /// <param name="cancellationToken"></param>
    Task WriteFileAsync(byte[] contents, IFileInfo file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the specified file from disk into a byte stream.
    /// </summary>
    /// <param name="pathAndFilename"></param>
    /// <param name="cancellationToken"></param>
    Task<byte[]> ReadFileAsync(string pathAndFilename, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies the contents of a file to the destination. As this uses a byte buffer internally, it can be used when
    /// the source or destination are a hub resource. 
    /// </summary>
    /// <param name="source"></param>
    /// <param name="destination"></param>
    /// <param name="cancellationToken"></param>
    Task CopyFileContentsAsync(IFileInfo source, IFileInfo destination, CancellationToken cancellationToken = default);
}
