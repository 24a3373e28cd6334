/*
 * Downloads the signed update manifest, has PGPSignService verify it through temp files, and
 * deserializes the verified JSON into a ManifestModel. Every failure shows an alert through
 * Utils.Alert and returns null, so callers only need a null check.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace UpdaterWPF;

public class SupplyManifestService
{
    private readonly HttpClient _httpClient;

    public SupplyManifestService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ManifestModel?> LoadManifestAsync()
    {
        const string manifestHostname = "updates.example";
        // The ".sig" body is signed text, not plain JSON, so it cannot be deserialized directly.
        const string manifestEndpointAddress = $"https://{manifestHostname}/manifest.json.sig";

        try
        {
            HttpResponseMessage manifestHttpResponse = await _httpClient.GetAsync(manifestEndpointAddress);
            // A non-2xx status throws here and lands in the catch below.
            manifestHttpResponse.EnsureSuccessStatusCode();

            string signedManifestJson = await manifestHttpResponse.Content.ReadAsStringAsync();
            // Both temp paths use fixed names, so each call overwrites the previous run's files.
            string signedJsonTextFilePath = Path.Combine(Path.GetTempPath(), "manifest-signed-json.txt");
            string jsonManifestFilePath = Path.Combine(Path.GetTempPath(), "manifest.json");

            await File.WriteAllTextAsync(signedJsonTextFilePath, signedManifestJson);

            PGPSignService pgpSignService = new();
            // The verifier works on file paths, so the signed text must be written before this
            // call.
            bool isIntegrityVerified = pgpSignService.VerifyFile(signedJsonTextFilePath, jsonManifestFilePath);

            if (!isIntegrityVerified)
            {
                Utils.Alert(
                    "File verification failed, which means that the files might've been altered.",
                    "",
                    MessageBoxButton.OK,
                    MessageBoxImage.None
                );
                return null;
            }

            // The verified JSON is read from the second path, so a successful verification must
            // leave it there; a missing file throws into the catch.
            string manifestJsonTextContent = await File.ReadAllTextAsync(jsonManifestFilePath);
            // Deserializing a JSON literal null also returns null, which looks the same as a
            // failure.
            return JsonSerializer.Deserialize<ManifestModel>(manifestJsonTextContent);
        }
        catch (Exception exception)
        {
            Utils.Alert(
                $"We could not fetch the necessary game files.\n " +
                $"\nError fetching manifest: {exception.Message}",
                "",
                MessageBoxButton.OK,
                MessageBoxImage.None
            );
            return null;
        }
    }
}
