using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gartetix.GartetixX.Tools
{
    public static class FileTools
    {
        /// <summary>
        /// Returns null unless exactly one path is given; otherwise it returns whether the
        /// extension, compared case-insensitively, is in the image list. aFileName is filled only
        /// in the single-path case, so "C:\in\Photo.JPG" gives true and "Photo.JPG", while two
        /// paths give null and an empty name.
        /// </summary>
        public static bool? CheckFilePathForImage(string[] aFilePaths, out string aFileName)
        {
            aFileName = string.Empty;
            bool? isImage = null;
            if(aFilePaths != null && aFilePaths.Count() == 1)
            {
                string filePath = aFilePaths.First();
                string extension = Path.GetExtension(filePath);

                // GetExtension includes the leading dot and returns an empty string for a name
                // without one, which falls through to false.
                if(extension.ToLower() == ".jpg"
                 || extension.ToLower() == ".jpeg"
                 || extension.ToLower() == ".png"
                 || extension.ToLower() == ".bmp"
                 || extension.ToLower() == ".gif"
                 || extension.ToLower() == ".heic"
                 || extension.ToLower() == ".heif")
                {
                    isImage = true;
                }
                else
                {
                    isImage = false;
                }

                aFileName = Path.GetFileName(filePath);
            }

            return isImage;
        }

        /// <summary>
        /// This always creates a new random directory under %TEMP%\gartetixX\[sub]. When a file
        /// name is requested, the returned path points to a file inside that directory that is not
        /// created. A random name takes priority over aFileName. The extension is applied only when
        /// a file name is produced.
        /// </summary>
        public static string CreateGartetixXTempFolder(string aSubTempFolder = "", bool aCreateTempFileName = false, string aFileExtension = "", string aFileName = "")
        {
            // Each call makes its own random folder, so separate calls get separate folders. An
            // empty sub folder name adds no level to the path.
            string tempDirectoryFile = Path.Combine(Path.GetTempPath(), "gartetixX", aSubTempFolder, Path.GetRandomFileName());

            Directory.CreateDirectory(tempDirectoryFile);
            if(aCreateTempFileName)
            {
                tempDirectoryFile = Path.Combine(tempDirectoryFile, Path.GetRandomFileName());
                if(aFileExtension.IsNotEmptyOrWhiteSpace())
                {
                    // ChangeExtension replaces the extension that GetRandomFileName puts on its
                    // name and accepts the new one with or without a dot, so "pdf" and ".pdf" both
                    // end in ".pdf".
                    tempDirectoryFile = Path.ChangeExtension(tempDirectoryFile, aFileExtension);
                }
            }
            else if(aFileName.IsNotEmptyOrWhiteSpace())
            {
                tempDirectoryFile = Path.Combine(tempDirectoryFile, aFileName);

                // An extension already present in aFileName is replaced, so "report.txt" with
                // ".pdf" becomes "report.pdf".
                if(aFileExtension.IsNotEmptyOrWhiteSpace())
                {
                    tempDirectoryFile = Path.ChangeExtension(tempDirectoryFile, aFileExtension);
                }
            }

            return tempDirectoryFile;
        }

        /// <summary>
        /// Deletes the "gartetix32" temp tree, everything directly inside the "gartetixX" temp
        /// folder, and language files in the application's "Dictionaries" folder. A failure is
        /// recorded per item instead of stopping the run. The returned type stays "Info" in both
        /// outcomes, so only the text shows whether anything failed.
        /// </summary>
        public static Tuple<string, string, string> ClearOutTempFolder()
        {
            string resultType = "Info";
            string resultSource = "FileTools.ClearOutTempFolder()";
            string resultText = "Clearing Temp Folder.";
            // Each entry pairs an item path or a label with its exception message, which keeps the
            // two joined lists below in matching order.
            List<Tuple<string, string>> deleteErrors = new List<Tuple<string, string>>();


            #region delete old version files

            try
            {
                if(Directory.Exists(Path.Combine(Path.GetTempPath(), "gartetix32")))
                {
                    // This removes the older "gartetix32" temp tree as a whole, with recursion.
                    Directory.Delete(Path.Combine(Path.GetTempPath(), "gartetix32"), true);
                }
            }
            catch(IOException ioEx)
            {
                deleteErrors.Add(new Tuple<string, string>("Delete Old GartetixXTemp and items failed!", ioEx.Message));
            }
            catch(Exception ex)
            {
                deleteErrors.Add(new Tuple<string, string>("Delete Old GartetixXTemp and items failed!", ex.Message));
            }

            #endregion

            #region gartetixX temp folder

            string gartetixXTempFolder = Path.Combine(Path.GetTempPath(), "gartetixX");
            if(Directory.Exists(gartetixXTempFolder))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(gartetixXTempFolder);

                //clear all folders
                foreach(DirectoryInfo folder in directoryInfo.GetDirectories())
                {
                    try
                    {
                        folder.Delete(true);
                    }
                    catch(IOException ioEx)
                    {
                        deleteErrors.Add(new Tuple<string, string>(folder.FullName, ioEx.Message));
                    }
                    catch(Exception ex)
                    {
                        deleteErrors.Add(new Tuple<string, string>(folder.FullName, ex.Message));
                    }
                }

                //clear all files
                foreach(FileInfo file in directoryInfo.GetFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch(IOException ioEx)
                    {
                        deleteErrors.Add(new Tuple<string, string>(file.FullName, ioEx.Message));
                    }
                    catch(Exception ex)
                    {
                        deleteErrors.Add(new Tuple<string, string>(file.FullName, ex.Message));
                    }
                }
            }

            #endregion

            #region dictionaries

            string tmpDictionaryFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionaries");
            if(Directory.Exists(tmpDictionaryFolder))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(tmpDictionaryFolder);

                // Only file names containing an underscore are candidates, and all except en_GB
                // and en_US are deleted whatever their extension. So "de_DE.dic" goes while
                // "en_US.aff" and "words.txt" stay; the exact-case comparison means "EN_US.dic"
                // would be deleted.
                foreach(FileInfo file in directoryInfo.GetFiles("*_*.*"))
                {
                    if(!string.Equals(Path.GetFileNameWithoutExtension(file.Name), "en_GB") && !string.Equals(Path.GetFileNameWithoutExtension(file.Name), "en_US"))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch(IOException ioEx)
                        {
                            deleteErrors.Add(new Tuple<string, string>(file.FullName, ioEx.Message));
                        }
                        catch(Exception ex)
                        {
                            deleteErrors.Add(new Tuple<string, string>(file.FullName, ex.Message));
                        }
                    }
                }
            }
            #endregion

            // With two failures, the text lists the two paths on separate lines, then a heading
            // line, then the two messages separated by "---" lines.
            if(deleteErrors.Any())
            {
                resultText = "The following items could not be deleted: \n";

                resultText += string.Join("\n", deleteErrors.Select(s => s.Item1));

                resultText += "\nWith the following errors:\n";
                resultText += string.Join("\n---\n", deleteErrors.Select(s => s.Item2));
            }
            else
            {
                resultText = "Temp Folder cleared.";
            }

            return new Tuple<string, string, string>(resultType, resultSource, resultText);
        }

        /// <summary>
        /// Removes the "Images" temp subfolder with its contents. Any exception is swallowed, so
        /// the caller learns nothing about the outcome.
        /// </summary>
        public static void ClearOutTempImageFolder()
        {
            try
            {
                string gartetixXTempImageFolder = Path.Combine(Path.GetTempPath(), "gartetixX", "Images");
                if(Directory.Exists(gartetixXTempImageFolder))
                {
                    Directory.Delete(gartetixXTempImageFolder, true);
                }
            }
            catch(Exception)
            {

            }
        }

        public static bool CreateGartetixXCacheFolder(int? aMandateId, int aUserId, string aCacheTypeFolder, string aSubCacheFolder = null)
        {
            bool creationResult = true;
            string cacheFolder = string.Empty;

            try
            {
                //cache directory
                cacheFolder = Path.Combine(GetAppDataPath(), "gartetixXcache");

                if(!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }

                //mandate folder
                cacheFolder = Path.Combine(cacheFolder, "mandate_" + (aMandateId ?? 0));

                if(!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }

                //user folder
                cacheFolder = Path.Combine(cacheFolder, "user_" + aUserId);

                if(!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }

                //cache type folder
                if(aCacheTypeFolder.IsNotEmptyOrWhiteSpace())
                {
                    cacheFolder = Path.Combine(cacheFolder, aCacheTypeFolder);

                    if(!Directory.Exists(cacheFolder))
                    {
                        Directory.CreateDirectory(cacheFolder);
                    }

                    //cache type sub folder
                    if(aSubCacheFolder.IsNotEmptyOrWhiteSpace())
                    {
                        cacheFolder = Path.Combine(cacheFolder, aSubCacheFolder);

                        if(!Directory.Exists(cacheFolder))
                        {
                            Directory.CreateDirectory(cacheFolder);
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }

            return creationResult;
        }

        public static bool CheckIfCacheFolderExists(int? aMandateId, int aUserId, string aCacheTypeFolder, out string aPath, string aSubCacheFolder = null)
        {
            // An empty type or sub component adds nothing to Combine, so this probes the parent
            // folder. A sub folder given without a type is appended directly under the user
            // folder, unlike in CreateGartetixXCacheFolder.
            aPath = Path.Combine(GetAppDataPath(), "gartetixXcache", "mandate_" + (aMandateId ?? 0), "user_" + aUserId, aCacheTypeFolder.IsNotEmptyOrWhiteSpace() ? aCacheTypeFolder : string.Empty, aSubCacheFolder.IsNotEmptyOrWhiteSpace() ? aSubCacheFolder : string.Empty);

            // aPath is set even when the folder is missing, so the caller still gets the probed
            // location.
            return Directory.Exists(aPath);
        }

        /// <summary>
        /// Walks from the given or current directory up through its parents to the first one
        /// holding a *.sln file. It returns null once the root is passed without a match.
        /// </summary>
        public static DirectoryInfo TryGetSolutionDirectoryInfo(string aCurrentPath = null)
        {
            var lDirectory = new DirectoryInfo(aCurrentPath ?? Directory.GetCurrentDirectory());
            while(lDirectory != null && !lDirectory.GetFiles("*.sln").Any())
            {
                lDirectory = lDirectory.Parent;
            }

            return lDirectory;
        }

        /// <summary>Check if the current folder is writable</summary>
        /// <returns>Boolean</returns>
        public static bool WriteAccessToFolder(string aFolderPath)
        {
            // Success in reading the folder's access control list is taken as the answer. Only
            // UnauthorizedAccessException maps to false; any other exception reaches the caller.
            try
            {
                Directory.GetAccessControl(aFolderPath);
                return true;
            }
            catch(UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static IEnumerable<string> EnumerateAllFilesOlderThan(TimeSpan aMaximumAge, string aPath, string aSearchPattern = "*.*", SearchOption aOptions = SearchOption.TopDirectoryOnly)
        {
            // The cutoff is fixed at call time, while the filter runs lazily when the result is
            // enumerated. With a seven-day age, a file last written eight days before the call is
            // returned, while one written exactly at the cutoff is not.
            var lOldestWriteTime = DateTime.Now - aMaximumAge;

            return Directory.EnumerateFiles(aPath, aSearchPattern, aOptions)
                            .Where(x => Directory.GetLastWriteTime(x) < lOldestWriteTime);
        }

        public static bool IsUNCPath(string aPath)
        {
            // An absolute path such as "\\server\share\file" parses as a UNC URI. "C:\file" parses
            // but is not UNC, and a relative path fails to parse; both give false.
            return Uri.TryCreate(aPath, UriKind.Absolute, out Uri pathUri) && pathUri.IsUnc;
        }

        public static string GetAppDataPath()
        {
            // The cache tree built by CreateGartetixXCacheFolder lives under this roaming per-user
            // folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetLocalAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
}
