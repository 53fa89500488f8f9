/*
 * Hashes a string's characters into a repeatable non-negative long; clearing the sign bit keeps
 * results non-negative.
 */
namespace RenreTix.Application.Operations;

/// <summary>安定した種 (FNV-1a)。文字列からいつも同じ値が出る。</summary>
public static class BramerelSeed
{
    public static long Stable(string text)
    {
        long h = unchecked((long)14695981039346656037UL);
        foreach (var c in text)
        {
            unchecked { h = (h ^ c) * 1099511628211L; }
        }
        return h & long.MaxValue;
    }
}
