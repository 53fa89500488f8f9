using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>用神表の読み手。</summary>
public interface IYongShenTable
{
    /// <summary>目的から用神の取り方を引く。</summary>
    YongShenRule Rule(Purpose purpose);

    /// <summary>
    /// 用神の六親から役割を引く。
    /// </summary>
    YongRoles Roles(Relative yong);
}
