using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Logger
{
    /// <summary>
    /// Folder helpers follow the same pattern: a boolean result and the out list is always
    /// assigned, even on failure.
    /// </summary>
    public static class FolderHandler
    {
        #region Public Methods

        /// <summary>
        /// This method will retrieve the file's belonging to a folder based on the file type
        /// </summary>
        /// <param name="directoryPath">Folder path</param>
        /// <param name="fileType">file type</param>
        /// <param name="files">Returns the file paths</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool GetFilesFromDirectory(string directoryPath, string fileType, out List<string> files)
        {
            // The list is assigned before the existence check so callers never see a null out
            // value.
            files = new List<string>();
            if (!IsDirectoryExists(directoryPath))
            {
                return false;
            }
            try
            {
                // Only IOException is caught here, so access or argument errors still reach the
                // caller.
                files.AddRange(Directory.EnumerateFiles(directoryPath, fileType).ToList());
                return true;
            }
            catch (IOException ioe)
            {
                RalvaVo.Error($"An error occur while getting the files from directory : directory path {directoryPath}");
                RalvaVo.Error(ioe.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// This method will retrieve folders belonging to a folder
        /// </summary>
        /// <param name="parentFolderPath">Parent folder path</param>
        /// <param name="childFolders">Returns the child folder paths</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool GetChildFolders(string parentFolderPath, out List<string> childFolders)
        {
            childFolders = new List<string>();
            if (!Directory.Exists(parentFolderPath))
            {
                // Unlike GetFilesFromDirectory, a missing parent folder is logged as an error.
                RalvaVo.Error($"{parentFolderPath} does not exist."); return false;
            }
            try
            {
                childFolders = Directory.GetDirectories(parentFolderPath).ToList();
                // False here means the folder has no children, not that the call failed; callers
                // cannot tell the two cases apart.
                if (childFolders.Count == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                RalvaVo.Error($"An error occurred while getting the child folders from directory : directory path {parentFolderPath}");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// This method will filter the folders based on criteria
        /// </summary>
        /// <param name="childFolders">folders list</param>
        /// <param name="fileToCheck">file with extension</param>
        /// <param name="stringToCheck">if the folder name doesn't end with this string then folder will be returned</param>
        /// <param name="filteredChildFolders">Returns filtered folders</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool GetFilteredChildFoldersUsingCriteria(List<string> childFolders, string fileToCheck, string stringToCheck, out List<string> filteredChildFolders)
        {
            filteredChildFolders = new List<string>();
            try
            {
                // A null childFolders list throws here and is caught below, giving false with a
                // logged error.
                foreach (var folder in childFolders)
                {
                    // A folder is kept only when its name does not end with stringToCheck
                    // (ignoring case) and it holds fileToCheck directly.
                    string filePath = Path.Combine(folder, fileToCheck);
                    // if the folder name doesn't end with this string then add to list
                    if (!Path.GetFileName(folder).EndsWith(stringToCheck, StringComparison.OrdinalIgnoreCase) && File.Exists(filePath))
                    {
                        filteredChildFolders.Add(folder);
                    }
                }
                // As with GetChildFolders, an empty result is reported as false.
                if (filteredChildFolders.Count == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                RalvaVo.Error("An error occurred while filtering the child folders using a criterion");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Copies folder files from source path to destination path
        /// </summary>
        /// <param name="sourceFolderPath">Folder path where the folder's files need to be copied</param>
        /// <param name="destinationFolderPath">Folder path where the files need to copied</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool CopyDirectory(string sourceFolderPath, string destinationFolderPath)
        {
            try
            {
                // The destination is wiped first, so anything already in it is lost, even if the
                // copy later fails.
                if (IsDirectoryExists(destinationFolderPath) && !DeleteDirectory(destinationFolderPath))
                {
                    return false;
                }
                if (!CreateDirectory(destinationFolderPath))
                {
                    return false;
                }
                // Only top-level files are copied; subfolders are skipped, and an empty source
                // returns false after the destination has already been recreated.
                if (!GetFilesFromDirectory(sourceFolderPath, "*.*", out List<string> fileList) || fileList.Count == 0)
                {
                    return false;
                }
                foreach (string file in fileList)
                {
                    // Only top-level files are listed, so each keeps its file name in the
                    // destination.
                    File.Copy(file, Path.Combine(destinationFolderPath, Path.GetFileName(file)), true);
                }
                return true;
            }
            catch (Exception e)
            {
                RalvaVo.Error($"An error occurred while copying the source folder  : source folder path {sourceFolderPath} to destination directory : directory path {destinationFolderPath}");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Creates a folder
        /// </summary>
        /// <param name="folderPath">Folder path where a directory will be created</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool CreateDirectory(string folderPath)
        {
            try
            {
                // Null or empty paths return false without logging; an existing folder counts as
                // success.
                if (!string.IsNullOrEmpty(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                RalvaVo.Error($"An error occurred while creating directory : directory path {folderPath}");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Deletes a folder
        /// </summary>
        /// <param name="folderPath">Folder path which the directory will be deleted</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool DeleteDirectory(string folderPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(folderPath))
                {
                    // The delete is recursive, so all contents go with the folder.
                    Directory.Delete(folderPath, true);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                RalvaVo.Error($"An error occurred while deleting directory : directory path {folderPath}");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// This method checks whether directory exists or not
        /// </summary>
        /// <param name="folderPath">Folder path to be checked</param>
        /// <returns>True - if the directory exists; otherwise, False</returns>
        public static bool IsDirectoryExists(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                RalvaVo.Error($"An error occurred while checking the existence of directory :directory path {folderPath}");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// This method will rename a directory
        /// </summary>
        /// <param name="oldFolderPath">Old folder path to be rename</param>
        /// <param name="newFolderpath">New folder path</param>
        /// <returns>True on success; False otherwise</returns>
        public static bool RenameDirectory(string oldFolderPath, string newFolderpath)
        {
            try
            {
                // The move fails if the target already exists or lies on another volume.
                Directory.Move(oldFolderPath, newFolderpath);
                return true;
            }
            catch (Exception e)
            {
                RalvaVo.Error($"An error occurred while renaming the old directory :directory path {oldFolderPath} to new directory :directory path {newFolderpath}");
                RalvaVo.Error(e.StackTrace);
                return false;
            }
        }
        #endregion
    }
}
