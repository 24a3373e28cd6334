using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace UpdaterWPF;

/// <summary>
/// Checks a clear-signed file (as `gpg --clearsign` makes it) against the updater's public key,
/// which ships beside the program.
/// </summary>
public class PGPSignService
{
    private const string PublicKeyFileName = "updater-public-key.asc";

    /// <summary>
    /// Writes the signed text of signedFilePath to outputFilePath and returns whether its
    /// signature was made by the updater's key over exactly that text.
    /// </summary>
    public bool VerifyFile(string signedFilePath, string outputFilePath)
    {
        using Stream signedFile = File.OpenRead(signedFilePath);
        ArmoredInputStream armoredInput = new(signedFile);

        // The stream hands out the clear text until the dash line that starts the signature block.
        MemoryStream clearText = new();
        int nextByte;
        while ((nextByte = armoredInput.ReadByte()) >= 0 && armoredInput.IsClearText())
        {
            clearText.WriteByte((byte)nextByte);
        }

        // The signature covers the lines without trailing white space, joined by CRLF; the line
        // break before the signature block is not part of it.
        string[] lines = Encoding.UTF8.GetString(clearText.ToArray()).Split('\n');
        string signedText = string.Join("\r\n", lines[..^1].Select(line => line.TrimEnd(' ', '\t', '\r')));
        File.WriteAllText(outputFilePath, signedText);

        if (new PgpObjectFactory(armoredInput).NextPgpObject() is not PgpSignatureList { Count: > 0 } signatures)
        {
            return false;
        }

        PgpSignature signature = signatures[0];
        PgpPublicKey? publicKey = ReadPublicKeys().GetPublicKey(signature.KeyId);
        if (publicKey == null)
        {
            return false;
        }

        signature.InitVerify(publicKey);
        signature.Update(Encoding.UTF8.GetBytes(signedText));
        return signature.Verify();
    }

    private static PgpPublicKeyRingBundle ReadPublicKeys()
    {
        using Stream keyFile = File.OpenRead(Path.Combine(AppContext.BaseDirectory, PublicKeyFileName));
        return new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(keyFile));
    }
}
