using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace service.Tests.Support;

/// <summary>
/// Builds an encrypted settings value in the layout that GTServiceConfig decodes: text peppered (every second
/// character dropped again by DePepper), Rijndael-256 CBC under a PBKDF2 key, salt and IV in front, and cipher and
/// key string dealt into one value the way SplitCipherAndKey separates them, with its marker.
/// </summary>
public static class Credentials
{
    public static string Encode(string text, char marker)
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(32);
        var peppered = string.Concat(text.Select(c => c + "#"));
        // The marker is the one character SplitCipherAndKey removes, so the key string is one shorter than the cipher text.
        var cipherLength = 4 * ((64 + (peppered.Length / 32 + 1) * 32 + 2) / 3);
        var keyText = new string(Enumerable.Range(0, cipherLength - 1).Select(i => (char)('a' + i % 26)).ToArray());
        using var derive = new Rfc2898DeriveBytes(keyText, salt, 1000, HashAlgorithmName.SHA256);
        var rijndael = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(256)), new Pkcs7Padding());
        rijndael.Init(true, new ParametersWithIV(new KeyParameter(derive.GetBytes(32)), iv));
        var cipherText = Convert.ToBase64String([.. salt, .. iv, .. rijndael.DoFinal(Encoding.UTF8.GetBytes(peppered))]);

        var value = new StringBuilder().Append(marker);
        for (var i = 0; i < keyText.Length; i++)
            value.Append(cipherText[i]).Append(keyText[i]);
        return value.Append(cipherText[keyText.Length..]).ToString();
    }
}
