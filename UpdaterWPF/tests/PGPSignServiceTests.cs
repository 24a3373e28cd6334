/*
 * Checks VerifyFile against a clear-signed manifest that ships beside the tests. The unchanged
 * file must verify, and the clear text it writes out must parse as JSON with version 1.0.0.
 */
using System.Text.Json;
using Xunit;

namespace UpdaterWPF.Tests;

public class PGPSignServiceTests
{
    // Clear-signed once with the secret key behind the shipped updater-public-key.asc.
    private static readonly string SignedManifestPath = Path.Combine(AppContext.BaseDirectory, "manifest.json.sig");

    [Fact]
    public void VerifyFileAcceptsTheSignedManifestAndRejectsAnAlteredOne()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string outputPath = Path.Combine(folder, "manifest.json");
        PGPSignService service = new();

        Assert.True(service.VerifyFile(SignedManifestPath, outputPath));
        using (JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(outputPath)))
        {
            Assert.Equal("1.0.0", manifest.RootElement.GetProperty("version").GetString());
        }

        string alteredPath = Path.Combine(folder, "altered.json.sig");
        // Changing the version in the clear text while leaving the signature block as it is must
        // make verification fail.
        File.WriteAllText(alteredPath, File.ReadAllText(SignedManifestPath).Replace("1.0.0", "1.0.1"));
        Assert.False(service.VerifyFile(alteredPath, outputPath));
    }
}
