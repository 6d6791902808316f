using System;
using System.IO;

namespace Logger
{
    /// <summary>
    /// File helpers that never throw: every failure is logged through RalvaVo and reported as
    /// false or silently skipped.
    /// </summary>
    public static class FileHandler
    {
        #region Public Methods

        /// <summary>
        /// Delete the file
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool DeleteFile(string filePath)
        {
            try
            {
                // A missing file is not an error here; the caller gets false without anything
                // being logged.
                if (IsFileExists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // The caller name logged is this method, since CallerMemberName fills it in at
                // this call site.
                RalvaVo.Error($"An error occurred while deleting the file : file path {filePath}");
                RalvaVo.Error(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Checks file existing
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <returns>True - if the file exists; otherwise, False</returns>
        public static bool IsFileExists(string filePath)
        {
            try
            {
                // File.Exists returns false rather than throwing for null, empty or inaccessible
                // paths, so this branch also covers those cases.
                if (!File.Exists(filePath))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"An error occurred while checking the existence of a file : file path  {filePath}");
                RalvaVo.Error(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Generates a text file with content
        /// </summary>
        /// <param name="fileName">name with extension</param>
        /// <param name="folderPath">folder path where the file will be saved</param>
        /// <param name="content">content of the file</param>
        public static void GenerateTxtFile(string fileName, string folderPath, string content)
        {
            try
            {
                // An existing file is overwritten; the folder must already exist, otherwise the
                // write fails and is only logged.
                File.WriteAllText(Path.Combine(folderPath, fileName), content);
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"An error occurred while writing text to the file : {fileName}");
                RalvaVo.Error(ex.StackTrace);
            }
        }

        #endregion
    }
}
