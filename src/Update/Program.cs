/*
 * Updates the application in place: it downloads a zip archive from the base URL, extracts it into
 * an "update" subfolder of the base directory, and copies that tree over the base directory before
 * deleting the staging folder and the archive. It then fetches a version string from the same URL,
 * records it in version.txt and starts the application executable. Any exception skips the
 * remaining steps, prints its message and waits for a key.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO.Compression;

namespace Update
{
    class Program
    {
        static async Task Main()
        {
            // The base URL needs a trailing slash, because file names are appended by plain
            // concatenation.
            string updateUrl = Environment.GetEnvironmentVariable("UPDATE_URL") ?? "https://updates.example/app/";
            string downloadUrl = updateUrl + "updateApp.zip";
            string tempFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");
            string targetFolderPath = AppDomain.CurrentDomain.BaseDirectory;
            string zipFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updateApp.zip");

            try
            {
                
                if (!Directory.Exists(tempFolderPath))
                {
                    Directory.CreateDirectory(tempFolderPath);
                }

                
                Console.WriteLine("Loading..."); 
                using (WebClient client = new WebClient()) 
                {
                    await client.DownloadFileTaskAsync(new Uri(downloadUrl), zipFilePath);
                }

                // Passing true overwrites files an earlier run left in the staging folder.
                ZipFile.ExtractToDirectory(zipFilePath, tempFolderPath, true);

                CopyFilesRecursively(new DirectoryInfo(tempFolderPath), new DirectoryInfo(targetFolderPath));

                
                // The staging folder is removed only after copying succeeds, so if copying throws,
                // the extracted files stay.
                Directory.Delete(tempFolderPath, true);

                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }
                
                string versionUrl = updateUrl + "version.txt";
                string newVersion = ""; 

                using (WebClient client = new WebClient())
                {
                    // If this download fails, the files are already replaced but version.txt keeps
                    // its old value.
                    newVersion = client.DownloadString(versionUrl).Trim();
                }
                
                string versionFilePath = Path.Combine(targetFolderPath, "version.txt");
                
                File.WriteAllText(versionFilePath, newVersion);
                
                Console.WriteLine("Save version: " + newVersion);

                
                string bradaroExePath = Path.Combine(targetFolderPath, "Bradaro.exe");
                Process.Start(bradaroExePath);
                
                Console.WriteLine("Обновление успешно завершено.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Handles subdirectories first, creating each one under target, then copies this level's
        /// files with overwrite. It prints any error and rethrows it to Main.
        /// </summary>
        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            try
            {
                foreach (DirectoryInfo dir in source.GetDirectories())
                    CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));

                foreach (FileInfo file in source.GetFiles())
                {
                    file.CopyTo(Path.Combine(target.FullName, file.Name), true);
                    Console.WriteLine(file.Name); 
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                throw;
            }
        }
    }
}
