/*
 * Updates the launcher from a console window: it downloads the launcher zip into a folder under
 * the system temp path, extracts it, and copies each extracted file whose SHA-256 differs from the
 * copy in the working directory. The zip's own hash is saved as "LauncherHash" in
 * launcher_settings.json only after the temp files are cleaned up, and the launcher is restarted
 * only when every step succeeds. The order matters: the zip is hashed after copying but before
 * cleanup, because cleanup deletes it. Every message goes through DisplayColoredMessage, which
 * reads "^digit" codes to switch console colors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AutoUpdater
{
    internal class Program
    {
        /// <summary>
        /// Holds the two modes the updater knows; the state field starts at Update.
        /// </summary>
        enum State
        {
            Update,
            HashCheck
        }
        private static State state = State.Update;

        /// <summary>
        /// Created in Main before the update starts, and SaveHashToJson relies on that.
        /// </summary>
        private static JsonFile settings;

        /// <summary>
        /// Codes ^1 to ^5 in messages select the colors below, and any other digit selects
        /// COLOR_DEFAULT.
        /// </summary>
        private static ConsoleColor COLOR_DEFAULT = ConsoleColor.Gray;
        private static ConsoleColor COLOR_ERROR = ConsoleColor.Red;
        private static ConsoleColor COLOR_INFO = ConsoleColor.White;
        private static ConsoleColor COLOR_DOWNLOADING = ConsoleColor.Cyan;
        private static ConsoleColor COLOR_WARNING = ConsoleColor.Yellow;
        private static ConsoleColor COLOR_PASS = ConsoleColor.Green;

        static async Task Main(string[] args)
        {
            // Contains here is the LINQ exact and case-sensitive match, so "-ForceUpdate" is not
            // recognised.
            bool forceUpdate = args.Contains("-forceupdate");
            // Without the flag at least two arguments are needed, though only args[0], the
            // download domain, is read.
            if (args.Length < 2 && !forceUpdate)
            {
                DisplayColoredMessageLine("^3Failed to init auto updater.\n^1Please run from the launcher.");
                Console.ReadLine();
                return;
            }
            DisplayColoredMessageLine("^1Loading launcher settings!");

            // The settings file is opened in the working directory, and an empty one is created
            // there if it is missing.
            settings = new JsonFile(Directory.GetCurrentDirectory(),
                "launcher_settings.json");

            string domain = forceUpdate ? "launcher-updates.example" : args[0];
            string protocol = "https://";
            string url = $"{protocol}{domain}/launcher/";

            string zipFileName = "WELNEZO_Launcher.zip";
            string zipFileURL = $"{url}{zipFileName}";
            string folderName = Path.Combine("DalleBex", "Launcher");

            string tempDirectory = Path.Combine(Path.GetTempPath(), folderName);
            // The zip is saved inside the extraction folder, which is why CheckAndCopyFiles and
            // the cleanup both meet it among the extracted files.
            string zipFilePath = Path.Combine(tempDirectory, zipFileName);
            // Files are copied into the working directory, not the folder holding this executable.
            string destinationPath = Directory.GetCurrentDirectory();

            DisplayColoredMessageLine("^5Update process started!");
            bool wasSuccessful = false;

            try
            {
                // Creating an existing folder is a no-op, so the folder is reused across runs and
                // may still hold earlier files.
                Directory.CreateDirectory(tempDirectory);

                await DownloadFileAsync(zipFileName, zipFileURL, tempDirectory);

                ExtractFilteredZip(zipFilePath, tempDirectory);

                bool filesCopied = await CheckAndCopyFiles(tempDirectory, destinationPath);

                // Must run before CleanupExtractedFiles, which deletes the zip.
                string zipFileHash = await CalculateSHA256Async(zipFilePath);

                // If cleanup fails, the hash is not saved and wasSuccessful stays false, so the
                // launcher is not restarted.
                if (CleanupExtractedFiles(tempDirectory))
                {
                    SaveHashToJson(zipFileHash);
                    wasSuccessful = true;
                    DisplayColoredMessageLine("^5Update process completed!");

                    if (filesCopied)
                    {
                        DisplayColoredMessageLine("^5Launcher have been updated.\n^1Press any button to re-open the launcher.");
                    }
                    else
                    {
                        DisplayColoredMessageLine("^5Nothing needed to be updated.\n^1Press any button to re-open the launcher.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in download, extraction, copying or hashing ends here and exits
                // without restarting the launcher.
                DisplayColoredMessageLine($"^3Failed to download or update: {ex.Message}");
                DisplayColoredMessageLine("^3Update process failed!\n^1Press any button to close.");
                Console.ReadLine();

                return;
            }

            // Waits for Enter after both a completed run and a failed cleanup; only the first goes
            // on to restart.
            Console.ReadLine();
            if (wasSuccessful)
            {
                LaunchLauncher();
            }
        }

        /// <summary>
        /// Deletes only top-level files in the folder, skipping the updater exe and dll by
        /// case-insensitive name; subfolders such as AutoUpdater are left as they are.
        /// </summary>
        private static bool CleanupExtractedFiles(string directory)
        {
            // Files that should not be deleted
            string[] exemptFiles = {
                "WELNEZO-Launcher-Updater.exe",
                "WELNEZO-Launcher-Updater.dll"
            };

            try
            {
                // Iterate through all files in the directory
                foreach (string file in Directory.GetFiles(directory))
                {
                    string fileName = Path.GetFileName(file);

                    // Check if the file is in the exempt list
                    if (!Array.Exists(exemptFiles, exemptFile => exemptFile.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Attempt to delete the file
                        File.Delete(file);
                        DisplayColoredMessageLine($"^4Cleaned up: ^2{fileName}");
                    }
                }

                // Returns false at the first file that cannot be deleted, leaving the rest in
                // place.
                return true;
            }
            catch (Exception ex)
            {
                DisplayColoredMessageLine($"^3Error cleaning up extracted files: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Streams the response to disk instead of buffering it, printing progress on one console
        /// line.
        /// </summary>
        public static async Task DownloadFileAsync(string fileName, string url, string outputPath)
        {
            using (HttpClient client = new HttpClient())
            {
                // ResponseHeadersRead returns once headers arrive, so the body is read chunk by
                // chunk below.
                var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws HttpRequestException, which Main's catch reports.
                response.EnsureSuccessStatusCode();

                // -1 marks a response without Content-Length, which switches the loop to print
                // nothing until the end.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                string filePath = Path.Combine(outputPath, fileName);
                // FileMode.Create truncates any zip left by a previous run.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[8192];
                    var totalBytesRead = 0L;
                    var bytesRead = 0;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;

                        // Without a Content-Length the progress is shown once the download ends
                        if (totalBytes < 0)
                            continue;

                        // For example, after 8192 of 20000 bytes this gives 40.96, printed as 41%;
                        // "\r" overwrites the same line, and the 100% line ends with a newline.
                        var progressPercentage = ((double)totalBytesRead / totalBytes) * 100;
                        if (progressPercentage >= 100)
                            DisplayColoredMessage($"\r^4Downloading launcher update: ^5{Math.Round(progressPercentage)}%\n");
                        else
                            DisplayColoredMessage($"\r^4Downloading launcher update: ^2{Math.Round(progressPercentage)}%");
                    }

                    if (totalBytes < 0)
                        DisplayColoredMessage("\r^4Downloading launcher update: ^5100%\n");
                }
            }
        }

        /// <summary>
        /// Compares each top-level extracted file with the file of the same name in the destination
        /// and copies it only when it is new or its contents differ; returns true when at least one
        /// file was copied.
        /// </summary>
        private static async Task<bool> CheckAndCopyFiles(string tempDirectory, string destinationPath)
        {
            bool filesCopied = false;

            foreach (var filePath in Directory.GetFiles(tempDirectory))
            {
                var fileName = Path.GetFileName(filePath);

                DisplayColoredMessageLine($"^4Checking: ^2{fileName}");

                // Exclude the updater files
                if (!fileName.Equals("WELNEZO-Launcher-Updater.exe", StringComparison.OrdinalIgnoreCase) &&
                    !fileName.Equals("WELNEZO-Launcher-Updater.dll", StringComparison.OrdinalIgnoreCase) &&
                    !fileName.Equals("WELNEZO_Launcher.zip", StringComparison.OrdinalIgnoreCase))
                {

                    var destinationFilePath = Path.Combine(destinationPath, fileName);
                    var tempFileHash = await CalculateSHA256Async(filePath);
                    var destinationFileHash = File.Exists(destinationFilePath)
                        ? await CalculateSHA256Async(destinationFilePath)
                        : null;

                    // The hashes are lowercase hex strings, so equal contents compare equal as
                    // plain strings.
                    if (destinationFileHash == null || tempFileHash != destinationFileHash)
                    {
                        // Overwrites the destination file, which throws if that file is open and
                        // locked.
                        File.Copy(filePath, destinationFilePath, true);
                        DisplayColoredMessageLine($"^4Updated: ^2{fileName}");
                        filesCopied = true;
                    }
                }
            }

            return filesCopied;
        }

        /// <summary>
        /// SHA-256 gives 32 bytes; BitConverter writes them as "AB-CD-...", and removing the dashes
        /// leaves 64 lowercase hex characters.
        /// </summary>
        private static async Task<string> CalculateSHA256Async(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var hashBytes = await sha256.ComputeHashAsync(stream);
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Writes the hash under "LauncherHash" and saves the settings file at once.
        /// </summary>
        private static void SaveHashToJson(string hash)
        {
            settings.SetField("LauncherHash", hash);
            settings.Save();
            DisplayColoredMessageLine($"^4Updated hash: ^2{hash}");
        }

        /// <summary>
        /// Extracts every entry below destinationPath, sending the updater exe and dll found at the
        /// archive root into an AutoUpdater subfolder and keeping every other entry's relative
        /// path.
        /// </summary>
        public static void ExtractFilteredZip(string zipFilePath, string destinationPath)
        {
            // Define the path for the AutoUpdater directory
            string autoUpdaterPath = Path.Combine(destinationPath, "AutoUpdater");

            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Determine if the entry should go into the AutoUpdater directory
                    bool isUpdaterFile = entry.FullName.Equals("WELNEZO-Launcher-Updater.exe", StringComparison.OrdinalIgnoreCase) ||
                                         entry.FullName.Equals("WELNEZO-Launcher-Updater.dll", StringComparison.OrdinalIgnoreCase);

                    // GetFullPath resolves ".." parts, so "lib/a.dll" becomes <temp>/lib/a.dll and
                    // "../a.dll" resolves to the folder above temp.
                    string destinationFilePath = Path.GetFullPath(isUpdaterFile
                        ? Path.Combine(autoUpdaterPath, entry.FullName)
                        : Path.Combine(destinationPath, entry.FullName));

                    // Refuse names such as "../file" or absolute paths that would land outside the temp folder
                    if (!destinationFilePath.StartsWith(Path.GetFullPath(destinationPath) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new IOException($"Zip entry {entry.FullName} is outside the extraction folder.");

                    if (isUpdaterFile)
                        DisplayColoredMessageLine($"^4Extracting auto updater file: ^2{entry.FullName}");
                    else
                        DisplayColoredMessageLine($"^4Extracting: ^2{entry.FullName}");

                    // Ensure the destination directory exists
                    string destinationDir = Path.GetDirectoryName(destinationFilePath);
                    if (!Directory.Exists(destinationDir))
                    {
                        // Needed for nested entries such as "lib/a.dll" and for the AutoUpdater
                        // subfolder, since ExtractToFile does not create folders.
                        Directory.CreateDirectory(destinationDir);
                    }

                    // Extract and overwrite the file; a folder entry only needs the directory above
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(destinationFilePath, overwrite: true);
                }
            }
        }

        /// <summary>
        /// Starts the launcher executable from the working directory through the shell.
        /// </summary>
        public static void LaunchLauncher()
        {
            try
            {
                string welnezoLauncherPath = Path.Combine(Directory.GetCurrentDirectory(), "WELNEZO Launcher.exe");

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = welnezoLauncherPath,
                    UseShellExecute = true
                };

                // With shell execution, Process.Start can return null when no new process is
                // started, while a missing file throws and lands in the catch.
                Process process = Process.Start(startInfo);

                if (process != null)
                {
                    DisplayColoredMessageLine("^5Launcher started successfully.");
                }
                else
                {
                    DisplayColoredMessageLine("^3Failed to start the launcher. Did you move the exe?");
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                DisplayColoredMessageLine($"^3Error launching the launcher: {ex.Message}");
                Console.ReadLine();
            }
        }
        private static string GetLauncherHashFromRegistry()
        {
            string subKey = @"Software\DalleBex";
            string valueName = "LauncherHash";

            // Retrieve the value from the registry
            object value = Registry.GetValue(Registry.CurrentUser + "\\" + subKey, valueName, null);

            // Return the value if it's a string
            return value as string;
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the zip in the working directory, or an empty
        /// string when no such file exists.
        /// </summary>
        private static async Task<string> GetZipHash()
        {
            string filePath = Path.Combine(Directory.GetCurrentDirectory(), "WELNEZO_Launcher.zip");
            DisplayColoredMessageLine($"^4Looking for file at: ^2{filePath}");

            if (!File.Exists(filePath))
            {
                DisplayColoredMessageLine($"^3The file ^2{filePath} ^3was not found.");
                return string.Empty;
            }

            return await CalculateSHA256Async(filePath);
        }

        private static void DisplayColoredMessageLine(string message)
        {
            DisplayColoredMessage($"{message}{Environment.NewLine}");
        }

        /// <summary>
        /// Writes the message one character at a time, turning each "^" followed by a digit into a
        /// color change; a "^" without a digit after it is printed as is.
        /// </summary>
        private static void DisplayColoredMessage(string message)
        {
            // Save the original foreground color
            ConsoleColor originalColor = Console.ForegroundColor;

            // Set default color
            Console.ForegroundColor = COLOR_DEFAULT;

            int i = 0;
            while (i < message.Length)
            {
                // For example, "^3Error" prints "Error" in red, and a trailing "^" at the very end
                // of the message is printed.
                if (message[i] == '^' && i + 1 < message.Length && char.IsDigit(message[i + 1]))
                {
                    int code = message[i + 1] - '0';
                    SetColorBasedOnCode(code);
                    i += 2; // Skip the escape character and the code
                }
                else
                {
                    Console.Write(message[i]);
                    i++;
                }
            }

            // Restore the original foreground color
            Console.ForegroundColor = originalColor;
        }

        /// <summary>
        /// Maps codes 1 to 5 to the palette fields, and 0 and 6 to 9 to COLOR_DEFAULT.
        /// </summary>
        private static void SetColorBasedOnCode(int code)
        {
            switch (code)
            {
                case 1:
                    Console.ForegroundColor = COLOR_INFO;
                    break;
                case 2:
                    Console.ForegroundColor = COLOR_DOWNLOADING;
                    break;
                case 3:
                    Console.ForegroundColor = COLOR_ERROR;
                    break;
                case 4:
                    Console.ForegroundColor = COLOR_WARNING;
                    break;
                case 5:
                    Console.ForegroundColor = COLOR_PASS;
                    break;
                default:
                    Console.ForegroundColor = COLOR_DEFAULT; // Revert to default if code is unrecognized
                    break;
            }
        }
    }
}
