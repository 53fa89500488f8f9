using FortuneKit.Pdf;
using RenreTix.Application.Operations;
using RenreTix.Pdf;

namespace RenreTix.Tests.Office;

/// <summary>The theme ids that --design-theme and the Pdf screen hand to every exporter's context.</summary>
public class DesignThemeTests
{
    [Fact]
    public void PremiumIdsResolveAndAnUnknownIdFallsBackToTheDefault()
    {
        Assert.Same(BramerelPremiumDesignThemes.DokaKin, BramerelPremiumDesignThemes.Resolve(BramerelPremiumDesignThemeCatalog.DokaKinId));
        Assert.Same(BramerelPremiumDesignThemes.RokkoSumi, BramerelPremiumDesignThemes.Resolve(BramerelPremiumDesignThemeCatalog.RokkoSumiId));
        Assert.Same(ReportDesignThemes.Classic, BramerelPremiumDesignThemes.Resolve("no-such-theme"));
    }
}
