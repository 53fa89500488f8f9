using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FortuneKit.Licensing;

/*
 * Offline activation.
 *
 * Request code: "<product>:" + 16 base32 characters in four groups of four, taken from
 * SHA-256("FortuneKit.Licensing.Request|<product>|<computer>"), e.g. "PRO-LICENSE:7K2Q-M4XA-9HZC-PQ3D".
 * The same product and computer name always give the same code.
 *
 * Token: base64url(payload) + "." + base64url(signature), without padding.
 *   payload   = UTF-8 JSON {"requestCode":"<request code>","serial":"<serial>"} (other fields are ignored).
 *   signature = ECDSA P-256 over SHA-256 of the ASCII text of the first part (the base64url payload),
 *               in IEEE P1363 form (r || s, 64 bytes): .NET ECDsa.SignData(bytes, SHA256) gives this.
 * A token is valid only when the signature verifies against the public key given to LicenseManager
 * and its request code is the one this machine produces for the same product, or is "<product>:<serial>"
 * with the token's own serial (a batch token, bound to no machine).
 */
public interface ILicenseService
{
    string CreateRequestCode(string productName, string computerName);

    /// <summary>署名と形式を検証する。有効なら Payload を返し、無効なら Detail に理由を入れる。</summary>
    LicenseTokenCheck Verify(string token, string publicKeyPem);
}

public sealed record LicenseTokenPayload(
    [property: JsonPropertyName("requestCode")] string RequestCode,
    [property: JsonPropertyName("serial")] string Serial);

public sealed record LicenseTokenCheck(LicenseTokenPayload? Payload, string Detail);

public sealed class LicenseService : ILicenseService
{
    private const string Base32 = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public string CreateRequestCode(string productName, string computerName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"FortuneKit.Licensing.Request|{productName}|{computerName}"));
        var chars = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) chars.Append('-');
            // 5 bits per character from the first 10 bytes.
            var bit = i * 5;
            var value = ((hash[bit / 8] << 8) | hash[bit / 8 + 1]) >> (11 - bit % 8) & 31;
            chars.Append(Base32[value]);
        }
        return productName + ":" + chars;
    }

    public LicenseTokenCheck Verify(string token, string publicKeyPem)
    {
        var parts = (token ?? "").Trim().Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return new(null, "ライセンストークンの形式が正しくありません。");

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = Base64UrlDecode(parts[0]);
            signature = Base64UrlDecode(parts[1]);
        }
        catch (FormatException)
        {
            return new(null, "ライセンストークンの形式が正しくありません。");
        }

        using (var key = ECDsa.Create())
        {
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
                return new(null, "ライセンストークンの署名を検証できませんでした（改変されたか、別の発行元のトークンです）。");
        }

        LicenseTokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes);
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null || string.IsNullOrWhiteSpace(payload.RequestCode) || string.IsNullOrWhiteSpace(payload.Serial))
            return new(null, "ライセンストークンの内容が読み取れません。");
        return new(payload, "署名を確認しました。");
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
