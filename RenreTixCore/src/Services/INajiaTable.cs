/*
 * Looks up a najia entry by trigram and line position, and exposes how many entries the table
 * holds.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>納甲テーブル（八卦×爻位）。</summary>
public interface INajiaTable
{
    NajiaEntry Get(Trigram trigram, int pos);
    int Count { get; }
}
