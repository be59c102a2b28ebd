using System.IO.Abstractions;

namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
///     Provides capability to work with compressed files. Implemented by the caller.
/// </summary>
public interface ICompressionManager
{
    /// <summary>
    ///     Extracts the contents of a zip file into a directory.
    /// </summary>
    /// <param name="file"></param>
    /// <param name="directory"></param>
    /// <param name="overwriteFiles"></param>
    void ExtractZipToDirectory(IFileInfo file, IDirectoryInfo directory, bool overwriteFiles);
}
