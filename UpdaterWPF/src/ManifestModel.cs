namespace UpdaterWPF;

/// <summary>
/// The verified update manifest, as LoadManifestAsync deserializes it.
/// </summary>
public class ManifestModel
{
}
