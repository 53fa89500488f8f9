namespace FortuneKit.Licensing;

/// <summary>オフライン認証の要求コードを作る。同じ製品名・端末名なら毎回同じコード。</summary>
public sealed class CreateManualActivationRequestUseCase(ILicenseManager manager)
{
    public ManualActivationRequest Execute(string productName, string computerName) => manager.CreateRequest(productName, computerName);
}

public sealed class ActivateLicenseUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute(string tokenPathOrText) => manager.Activate(tokenPathOrText);
}

public sealed class GetLicenseStatusUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute() => manager.GetStatus();
}
