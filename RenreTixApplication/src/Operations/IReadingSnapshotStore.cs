/*
 * Keeps per-customer history keyed by customerId. The contract has no per-snapshot update or
 * delete: snapshots are only appended and are removed all together.
 */
using System.Collections.Generic;

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 読解スナップショットのストア抽象（履歴用途のみ。フォルダから切り離す）。
    /// </summary>
    public interface IReadingSnapshotStore
    {
        IReadOnlyList<ReadingSnapshot> Load(string customerId);
        void Append(string customerId, ReadingSnapshot snapshot);
        void DeleteAll(string customerId);
    }
}
