/*
 * Manages two working folders: a temp folder under the system temp path and a user folder under
 * roaming application data. Each is created and cached in a static field the first time its
 * property is read. Temp helpers write byte arrays to files there and delete them either by full
 * path or by name relative to the temp folder. User helpers read and write whole text or line
 * files in the user folder, turning every exception into an empty result or false. URL-safe Base64
 * helpers round-trip UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Common
{
    public static class FileUtils
    {
        private static string _temporaryFolder;
        private static string _userFolder;

        /// <summary>
        /// Directory.CreateDirectory runs only on first access; after that, the cached path is
        /// returned without checking the folder still exists.
        /// </summary>
        public static string MireToTempFolder { get { return _temporaryFolder ?? (_temporaryFolder = MakeMireToTempFolder()); } }
        public static string MireToUserFolder { get { return _userFolder ?? (_userFolder = MakeMireToUserFolder()); } }

        /// <summary>
        /// Null data returns null without touching the disk. With no name, a random one is used,
        /// and an existing file with the same name is overwritten.
        /// </summary>
        public static string CreateTempFileFromBinary(this byte[] data, string filename = null)
        {
            if (data == null) return null;

            var fullFilename = GetFullTempFileName(filename);
            File.WriteAllBytes(fullFilename, data);
            return fullFilename;
        }

        public static string GetFullTempFileName(string filename = null)
        {
            return Path.Combine(MireToTempFolder, filename ?? Path.GetRandomFileName());
        }

        public static byte[] ConvertFileToBinary(this string filename)
        {
            return File.ReadAllBytes(filename);
        }

        public static void DeleteFiles(this IEnumerable<string> fullFilenames)
        {
            if (fullFilenames == null) return;
            foreach (var filename in fullFilenames)
                File.Delete(filename);
        }

        /// <summary>
        /// Names are combined with the temp folder, unlike DeleteFiles, which takes full paths;
        /// File.Delete ignores files that do not exist.
        /// </summary>
        public static void ClearTemporaryFiles(this IEnumerable<string> files)
        {
            if (files == null) return;
            foreach (var filename in files.Select(file => Path.Combine(MireToTempFolder, file)))
                File.Delete(filename);
        }

        private static string MakeMireToTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), @"BPTemp\");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string MakeMireToUserFolder()
        {
            var folder = string.Format(@"{0}\MireTo Software\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Padding '=' is stripped and '+' and '/' become '-' and '_'; for example, "a" encodes to
        /// "YQ==" and is returned as "YQ".
        /// </summary>
        public static string UrlSafeBase64Encode(this string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;

            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string UrlSafeBase64Decode(this string urlSafebase64EncodedString)
        {
            if (string.IsNullOrEmpty(urlSafebase64EncodedString)) return urlSafebase64EncodedString;

            var base64String = urlSafebase64EncodedString.Replace('_', '/').Replace('-', '+');
            // Padding is restored from the length mod 4: "YQ" (remainder 2) gets "==" and a
            // remainder of 3 gets "=". A remainder of 1 stays unpadded, and
            // Convert.FromBase64String rejects it.
            switch (base64String.Length % 4)
            {
                case 2: base64String += "=="; break;
                case 3: base64String += "="; break;
            }
            var base64EncodedBytes = Convert.FromBase64String(base64String);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string[] LoadUserData(string filename, string subFolder = null)
        {
            try
            {
                return string.IsNullOrEmpty(filename) ? new string[0] : File.ReadAllLines(GetUserFilePath(filename, subFolder));
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Null data or an empty filename counts as success without writing; only an exception
        /// produces false.
        /// </summary>
        public static bool StoreUserData(string filename, IEnumerable<string> data, string subFolder = null)
        {
            try
            {
                if (data == null || string.IsNullOrEmpty(filename)) return true;
                File.WriteAllLines(GetUserFilePath(filename, subFolder), data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string LoadUserText(string filename, string subFolder = null)
        {
            try
            {
                return string.IsNullOrEmpty(filename) ? string.Empty : File.ReadAllText(GetUserFilePath(filename, subFolder));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static bool StoreUserText(string filename, string text, string subFolder = null)
        {
            try
            {
                if (text == null || string.IsNullOrEmpty(filename)) return true;
                File.WriteAllText(GetUserFilePath(filename, subFolder), text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The optional subfolder is created on every call, so a first write into a new subfolder
        /// does not fail.
        /// </summary>
        private static string GetUserFilePath(string filename, string subFolder = null)
        {
            var folder = string.IsNullOrEmpty(subFolder) ? MireToUserFolder : Path.Combine(MireToUserFolder, subFolder);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, filename);
        }
    }
}
