using System.IO.Abstractions;

namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
///     Provides the well known directories of the field agent service. Implemented by the caller.
/// </summary>
public interface IDirectoryRetriever
{
    /// <summary>
    ///     Gets the shared downloads directory.
    /// </summary>
    IDirectoryInfo GetDownloadsDirectory();

    /// <summary>
    ///     Gets the downloads directory of the supplied code and version.
    /// </summary>
    /// <param name="code"></param>
    /// <param name="version"></param>
    IDirectoryInfo GetDownloadsDirectory(string code, Version version);

    /// <summary>
    ///     Gets the directory the log files are written to.
    /// </summary>
    IDirectoryInfo GetLogsDirectory();

    /// <summary>
    ///     Gets the directory holding the maintenance commands.
    /// </summary>
    IDirectoryInfo GetMaintenanceCliDirectory();

    /// <summary>
    ///     Gets the directory holding the maintenance scripts.
    /// </summary>
    IDirectoryInfo GetMaintenanceScriptsDirectory();
}
