using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>応期を求める。</summary>
public interface ITimingResolver
{
    /// <summary>応期の候補を返す。</summary>
    IReadOnlyList<TimingCandidate> Resolve(BramerelChart chart);
}
