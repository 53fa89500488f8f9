namespace FortuneKit.Licensing;

/// <summary>認証の状態と認証の結果。Detail は画面に出す説明（認証できなければその理由）。</summary>
public sealed record LicenseStatus(bool IsActivated, string Detail);

public sealed record ManualActivationRequest(string RequestCode);

public interface ILicenseManager
{
    ManualActivationRequest CreateRequest(string productName, string computerName);

    /// <summary>トークン（ファイルパスまたは本文）を検証し、有効ならトークンの保存先へ書き込む。</summary>
    LicenseStatus Activate(string tokenPathOrText);

    /// <summary>保存済みトークンを検証し直した状態。トークンがないか無効なら体験版。</summary>
    LicenseStatus GetStatus();
}

/// <summary>
/// 公開鍵と保存先を持つライセンス管理。この端末の識別名は「マシン名|ユーザー名」で、
/// トークンの要求コードが同じ製品名とこの識別名から作る要求コードと一致するとき、
/// または「製品名:シリアル」（一括発行のトークン）で自身のシリアルと一致するときだけ受け付ける。
/// </summary>
public sealed class LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath) : ILicenseManager
{
    private static string ThisComputerName => Environment.MachineName + "|" + Environment.UserName;

    public ManualActivationRequest CreateRequest(string productName, string computerName)
        => new(service.CreateRequestCode(productName, computerName));

    public LicenseStatus Activate(string tokenPathOrText)
    {
        var text = tokenPathOrText ?? "";
        try
        {
            if (text.Length > 0 && File.Exists(text)) text = File.ReadAllText(text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, "トークンファイルを読めませんでした: " + ex.Message);
        }

        var check = Check(text.Trim());
        if (!check.IsActivated) return check;

        var folder = Path.GetDirectoryName(Path.GetFullPath(tokenPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(tokenPath, text.Trim());
        return check;
    }

    public LicenseStatus GetStatus()
    {
        if (!File.Exists(tokenPath)) return new(false, "体験版（未認証）");
        var status = Check(File.ReadAllText(tokenPath).Trim());
        return status.IsActivated ? status : status with { Detail = "体験版（保存済みトークンが無効: " + status.Detail + "）" };
    }

    private LicenseStatus Check(string token)
    {
        var check = service.Verify(token, publicKeyPem);
        if (check.Payload is not { } payload) return new(false, check.Detail);

        var separator = payload.RequestCode.LastIndexOf(':');
        var product = separator < 0 ? "" : payload.RequestCode[..separator];
        if (separator < 0 || service.CreateRequestCode(product, ThisComputerName) != payload.RequestCode
            && product + ":" + payload.Serial != payload.RequestCode)
            return new(false, "このトークンは別の端末の認証要求に対して発行されたものです。");
        return new(true, $"認証済み（シリアル {payload.Serial}）");
    }
}
