/*
 * Runs the built updater as a child process against a local HTTPS server that serves a zip
 * package, then checks the launcher folder, its settings file and the updater's console output.
 * Each test uses fresh temp folders. The updater runs in the launcher folder, with TMPDIR set to
 * its own temp folder and SSL_CERT_FILE set to the server's certificate. PackageServer answers
 * either with the package or with 404. BuildPackage makes zips that hold the launcher file, one
 * data entry and the updater's own two files. The last test calls JsonFile directly, without the
 * updater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AutoUpdater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The launcher executable is copied from the test output folder into every package, so it
        /// must exist there or BuildPackage throws.
        /// </summary>
        private const string LauncherFileName = "WELNEZO Launcher.exe";

        [Fact]
        public void UpdateCopiesChangedFilesRecordsHashAndReopensLauncher()
        {
            string launcherFolder = Directory.CreateTempSubdirectory().FullName;
            string tempFolder = Directory.CreateTempSubdirectory().FullName;
            string settingsPath = Path.Combine(launcherFolder, "launcher_settings.json");
            File.WriteAllText(settingsPath, "{\"Volume\": 7}");
            File.WriteAllText(Path.Combine(launcherFolder, "data.txt"), "old");
            // The package replaces data.txt, which holds "old", with "new", and also carries the
            // updater's own two files, which must not end up in the launcher folder.
            byte[] package = BuildPackage("data.txt");

            using (var server = new PackageServer(package))
            {
                // The second argument only has to be present; without it, the updater asks to be
                // run from the launcher, as the next test shows.
                string output = RunUpdater(launcherFolder, tempFolder, server.Host, "unused");

                Assert.Equal("new", File.ReadAllText(Path.Combine(launcherFolder, "data.txt")));
                Assert.True(File.Exists(Path.Combine(launcherFolder, LauncherFileName)));
                Assert.False(File.Exists(Path.Combine(launcherFolder, "WELNEZO-Launcher-Updater.exe")));
                Assert.False(File.Exists(Path.Combine(launcherFolder, "WELNEZO-Launcher-Updater.dll")));
                // Files extracted into the updater's subfolder of the temp folder are expected to
                // be cleared once copying is done.
                Assert.Empty(Directory.GetFiles(Path.Combine(tempFolder, "DalleBex", "Launcher")));
                JObject settings = JObject.Parse(File.ReadAllText(settingsPath));
                // The recorded hash is the lowercase hex SHA-256 of the whole zip as served, and
                // the existing Volume setting must survive the update.
                Assert.Equal(Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), (string)settings["LauncherHash"]);
                Assert.Equal(7, (int)settings["Volume"]);
                Assert.Contains("Launcher have been updated.", output);
                Assert.DoesNotContain("^", output);
                Assert.Contains("Launcher stand-in started", output);

                // A second run against the same package is expected to report nothing to update,
                // because the stored hash now matches the served package.
                Assert.Contains("Nothing needed to be updated.", RunUpdater(launcherFolder, tempFolder, server.Host, "unused"));
            }
        }

        [Fact]
        public void WithoutLauncherArgumentsAsksToRunFromLauncher()
        {
            string launcherFolder = Directory.CreateTempSubdirectory().FullName;

            // Only the host is passed, so the updater stops before it creates
            // launcher_settings.json.
            string output = RunUpdater(launcherFolder, Directory.CreateTempSubdirectory().FullName, "127.0.0.1");

            Assert.Contains("Please run from the launcher.", output);
            Assert.False(File.Exists(Path.Combine(launcherFolder, "launcher_settings.json")));
        }

        [Fact]
        public void MissingPackageFailsWithoutRecordingHash()
        {
            string launcherFolder = Directory.CreateTempSubdirectory().FullName;

            // A null package makes the server answer 404 to every request.
            using (var server = new PackageServer(null))
            {
                string output = RunUpdater(launcherFolder, Directory.CreateTempSubdirectory().FullName, server.Host, "unused");

                Assert.Contains("Update process failed!", output);
            }
            // After the failed run the settings file is expected to exist, but without a hash.
            Assert.DoesNotContain("LauncherHash", File.ReadAllText(Path.Combine(launcherFolder, "launcher_settings.json")));
        }

        [Fact]
        public void EntryOutsideTheTempFolderFailsTheUpdate()
        {
            string launcherFolder = Directory.CreateTempSubdirectory().FullName;
            string tempFolder = Directory.CreateTempSubdirectory().FullName;

            // An entry named ../data.txt would resolve one level above the extraction folder, so
            // the updater has to reject the package rather than write there.
            using (var server = new PackageServer(BuildPackage("../data.txt")))
            {
                string output = RunUpdater(launcherFolder, tempFolder, server.Host, "unused");

                Assert.Contains("Update process failed!", output);
            }
            Assert.False(File.Exists(Path.Combine(tempFolder, "DalleBex", "data.txt")));
            // The rejection must come before anything is copied, including the launcher
            // executable.
            Assert.False(File.Exists(Path.Combine(launcherFolder, LauncherFileName)));
        }

        [Fact]
        public void JsonFileCreatesMissingFileAndConvertsStoredNumbers()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            JsonFile created = new JsonFile(folder, "settings.json");
            Assert.True(File.Exists(Path.Combine(folder, "settings.json")));
            created.SetField("Count", 3);
            created.Save();

            // Read back, the stored whole number comes in as a long.
            JsonFile loaded = new JsonFile(folder, "settings.json");

            Assert.Equal(3, loaded.GetField<int>("Count"));
            Assert.Equal(3.0, loaded.GetField<double>("Count"));
            // The supplied default comes back for a key that was never set.
            Assert.Equal(9, loaded.GetField("Missing", 9));
        }

        private static byte[] BuildPackage(string dataEntryName)
        {
            using (var stream = new MemoryStream())
            {
                // ZipArchive writes its central directory when it is disposed, so the bytes are
                // taken only after this block; MemoryStream.ToArray still works after the archive
                // has closed the stream.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, LauncherFileName), LauncherFileName);
                    AddEntry(archive, dataEntryName, "new");
                    AddEntry(archive, "WELNEZO-Launcher-Updater.exe", "updater");
                    AddEntry(archive, "WELNEZO-Launcher-Updater.dll", "updater");
                }
                return stream.ToArray();
            }
        }

        private static void AddEntry(ZipArchive archive, string name, string text)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        // Runs the built updater as the launcher does: in the launcher's folder, with its own temp folder.
        private static string RunUpdater(string workingDirectory, string tempDirectory, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WELNEZO-Launcher-Updater.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            startInfo.Environment["TMPDIR"] = tempDirectory;
            startInfo.Environment["SSL_CERT_FILE"] = PackageServer.CertificateFile;

            using (Process process = Process.Start(startInfo))
            {
                // Closing stdin makes any wait for a key press end at once, so the test does not
                // hang.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Serves the package at /launcher/WELNEZO_Launcher.zip over HTTPS on 127.0.0.1, or answers 404 when there
        // is none. Its self-signed certificate is trusted only by the updaters that RunUpdater starts.
        private sealed class PackageServer : IDisposable
        {
            /// <summary>
            /// This is declared before Certificate because static initializers run in text order
            /// and CreateCertificate writes to this path.
            /// </summary>
            public static readonly string CertificateFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "server.pem");
            private static readonly X509Certificate2 Certificate = CreateCertificate();

            /// <summary>
            /// Port 0 lets the system pick a free port, and the constructor reads the chosen port
            /// back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly byte[] package;

            public string Host { get; }

            public PackageServer(byte[] package)
            {
                this.package = package;
                listener.Start();
                Host = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
                // The accept loop runs in the background until Dispose stops the listener.
                Task.Run(Serve);
            }

            private static X509Certificate2 CreateCertificate()
            {
                using (RSA key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    // Adding the loopback address as a subject alternative name lets the
                    // certificate match a URL whose host is 127.0.0.1.
                    names.AddIpAddress(IPAddress.Loopback);
                    request.CertificateExtensions.Add(names.Build());
                    // The certificate is valid from one day before now to one day after, so a
                    // small clock difference cannot make it expired or not yet valid.
                    X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                    File.WriteAllText(CertificateFile, certificate.ExportCertificatePem());
                    return certificate;
                }
            }

            private async Task Serve()
            {
                // Clients are served one at a time, and each gets a single response before its
                // connection is closed.
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        // Stopping the listener makes the pending accept throw, and that ends the
                        // loop.
                        return;
                    }
                    using (client)
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        // A failure on one connection is swallowed, so the loop keeps accepting
                        // later clients.
                        try
                        {
                            // A plain HTTP request fails here, and the updater gets no package.
                            await tls.AuthenticateAsServerAsync(Certificate);
                            var reader = new StreamReader(tls);
                            string requestLine = await reader.ReadLineAsync();
                            // This skips the request headers up to the blank line that ends them,
                            // or up to the end of the stream.
                            while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                            {
                            }
                            // The trailing space in the prefix stops any longer path from
                            // matching.
                            bool found = package != null && requestLine.StartsWith("GET /launcher/WELNEZO_Launcher.zip ");
                            string head = found
                                ? $"HTTP/1.1 200 OK\r\nContent-Length: {package.Length}\r\nConnection: close\r\n\r\n"
                                : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                            await tls.WriteAsync(Encoding.ASCII.GetBytes(head));
                            if (found)
                            {
                                await tls.WriteAsync(package);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }
    }
}
