using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>旬空。日干支→空亡二支。</summary>
public interface IXunKongTable
{
    /// <summary>空亡二支を返す（同じ順でなくてよい＝呼び出し側は集合で扱う）。</summary>
    IReadOnlyList<Branch> For(GanZhi day);
}
