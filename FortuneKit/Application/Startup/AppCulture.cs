using System.Globalization;

namespace FortuneKit.Application.Startup;

public static class AppCulture
{
    /// <summary>
    /// 現在のカルチャの暦がグレゴリオ暦でなければ（和暦の設定など）、同じカルチャでグレゴリオ暦に替える。
    /// 以後のスレッドにも同じ設定を使わせる。
    /// </summary>
    public static void EnsureGregorianCalendar()
    {
        var culture = CultureInfo.CurrentCulture;
        if (culture.DateTimeFormat.Calendar is GregorianCalendar) return;

        var fixedCulture = (CultureInfo)culture.Clone();
        fixedCulture.DateTimeFormat.Calendar = new GregorianCalendar();
        CultureInfo.CurrentCulture = fixedCulture;
        CultureInfo.DefaultThreadCurrentCulture = fixedCulture;
    }
}
