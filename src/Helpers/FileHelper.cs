/*
 * Stores copies of user-chosen files under an Uploads folder in local application data, giving
 * each a new GUID file name that keeps the original extension. CopyFile returns a path relative to
 * that folder, which GetAbsolutePath and FileExists turn back into a full path.
 */
using System;
using System.IO;

namespace Rooms.Helpers
{
    public static class FileHelper
    {
        // Base directory for local copies of uploaded files
        private static readonly string BaseUploadPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RoomsBookingManager",
            "Uploads"
        );

        /// <summary>
        /// Creates the subfolder when missing; an existing folder is left as is.
        /// </summary>
        public static string GetUploadFolder(string subFolder)
        {
            string path = Path.Combine(BaseUploadPath, subFolder);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string CopyFile(string sourcePath, string subFolder)
        {
            string folderPath = GetUploadFolder(subFolder);
            string ext = Path.GetExtension(sourcePath);
            // A fresh GUID name means the overwrite flag below matters only if a name ever
            // repeats.
            string newFileName = $"{Guid.NewGuid()}{ext}";
            string destPath = Path.Combine(folderPath, newFileName);

            File.Copy(sourcePath, destPath, true);
            
            // Return relative path to store in DB (e.g. "images/itemId/filename.png")
            return Path.Combine(subFolder, newFileName);
        }

        public static string GetAbsolutePath(string relativePath)
        {
            return Path.Combine(BaseUploadPath, relativePath);
        }

        public static bool FileExists(string relativePath)
        {
            return File.Exists(GetAbsolutePath(relativePath));
        }
    }
}
