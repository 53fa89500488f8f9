/*
 * Exercises the licensing command-line tool against real key files in a per-instance temporary
 * folder. The first test generates a key pair, issues a token for a request code and generates a
 * batch of serial tokens. It checks each token by verifying the signature here and by activating
 * LicenseManager instances that hold either the generated public key or the program's embedded
 * one. The second test checks that a missing request file, or a public key given as the signing
 * key, leaves no token file and reports on standard error instead of throwing.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FortuneKit.Licensing;
using RenreTix.Application.Licensing;
using RenreTix.Desktop.Cli;

namespace RenreTix.Tests.Cli;

public sealed class LicenseCliTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renretix-license-cli-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string P(string name) => Path.Combine(_dir, name);

    /// <summary>Checks the signature over the first part with the public key and returns the payload.</summary>
    private static JsonElement Verified(ECDsa publicKey, string token)
    {
        // A token is a base64url payload and a base64url signature joined by one dot, so any other
        // shape fails here.
        var parts = token.Trim().Split('.');
        Assert.Equal(2, parts.Length);
        // The signature covers the ASCII bytes of the encoded first part, not the decoded JSON, so
        // it is checked before the payload is parsed.
        Assert.True(publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]), HashAlgorithmName.SHA256));
        return JsonDocument.Parse(FromBase64Url(parts[0])).RootElement;
    }

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Padding restores a length divisible by four: a 6-character string gets (4 - 2) % 4 = 2
        // '=' signs, and an 8-character one gets (4 - 0) % 4 = 0.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    [Fact]
    public void IssuedTokensVerifyWithTheGeneratedKey_AndTheProgramsEmbeddedKeyRefusesThem()
    {
        // Writes the private key to issuer.pem and, as the next lines read it back, the public key
        // to issuer.pub.pem beside it.
        LicenseCli.GenerateKeys(P("issuer.pem"));
        using var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(File.ReadAllText(P("issuer.pub.pem")));
        // The request code is built from the product name and this machine's name and user name,
        // joined by a bar.
        var request = new LicenseService().CreateRequestCode("PRO-LICENSE", Environment.MachineName + "|" + Environment.UserName);
        File.WriteAllText(P("request.txt"), request);

        LicenseCli.IssueToken(P("issuer.pem"), P("request.txt"), "purchase", P("token.txt"));
        var token = File.ReadAllText(P("token.txt"));
        var payload = Verified(publicKey, token);
        Assert.Equal(request, payload.GetProperty("requestCode").GetString());
        Assert.False(string.IsNullOrEmpty(payload.GetProperty("serial").GetString()));
        // The token is in the form LicenseManager reads: a manager holding the new key activates this machine.
        Assert.True(new LicenseManager(new LicenseService(), File.ReadAllText(P("issuer.pub.pem")), P("new-key.token")).Activate(token).IsActivated);
        // The same token is refused by a manager holding the program's embedded key, and its
        // Detail text must contain the word checked below.
        var refused = new LicenseManager(new LicenseService(), BramerelLicensing.PublicKeyPem, P("product.token")).Activate(token);
        Assert.False(refused.IsActivated);
        Assert.Contains("署名", refused.Detail);

        LicenseCli.GenerateBatch(P("issuer.pem"), 3, P("batch.csv"), "TST");
        // Skip(1) drops the header row; column 0 holds the serial and column 1 its token.
        var rows = File.ReadAllLines(P("batch.csv")).Skip(1).Select(line => line.Split(',')).ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal(3, rows.Select(r => r[0]).Distinct().Count());
        Assert.All(rows, r =>
        {
            Assert.StartsWith("TST-", r[0]);
            Assert.Equal(r[0], Verified(publicKey, r[1]).GetProperty("serial").GetString());
        });

        // A purchaser's batch token activates any machine whose manager holds the signing key; one whose
        // serial is not the serial of its request code is refused.
        var purchaser = new LicenseManager(new LicenseService(), File.ReadAllText(P("issuer.pub.pem")), P("batch.token"));
        Assert.True(purchaser.Activate(rows[0][1]).IsActivated);
        using var privateKey = ECDsa.Create();
        privateKey.ImportFromPem(File.ReadAllText(P("issuer.pem")));
        // The forged payload puts the first row's serial in its request code and the second row's
        // serial in its serial field. It is signed with the real private key, so the signature is
        // valid and only the mismatch can make activation fail.
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { requestCode = "PRO-LICENSE:" + rows[0][0], serial = rows[1][0] }));
        var mismatched = head + "." + Base64Url.EncodeToString(privateKey.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256));
        Assert.False(purchaser.Activate(mismatched).IsActivated);
    }

    [Fact]
    public void IssueToken_WithoutARequestFile_OrWithThePublicKey_WritesNoToken()
    {
        LicenseCli.GenerateKeys(P("issuer.pem"));
        // A missing request file is expected to end the call quietly, with no exception and no
        // output file.
        LicenseCli.IssueToken(P("issuer.pem"), P("missing-request.txt"), "purchase", P("token.txt"));
        Assert.False(File.Exists(P("token.txt")));

        // The public key written beside the private one cannot sign: the program says so instead of throwing.
        File.WriteAllText(P("request.txt"), "PRO-LICENSE:AAAA-BBBB-CCCC-DDDD");
        var error = new StringWriter();
        // Console.Error is swapped for a StringWriter to capture the message, and restored in
        // finally so later tests write to the real stream even if the call throws.
        var standardError = Console.Error;
        Console.SetError(error);
        try
        {
            LicenseCli.IssueToken(P("issuer.pub.pem"), P("request.txt"), "purchase", P("token.txt"));
        }
        finally
        {
            Console.SetError(standardError);
        }
        Assert.Contains("秘密鍵を読めませんでした", error.ToString());
        Assert.False(File.Exists(P("token.txt")));
    }
}
