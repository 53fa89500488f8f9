using System.Collections.Generic;

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// 占家カウンセリングカルテ帳（細かなメモ）の永続ストア。
    /// アプリケーション層はファイル I/O を行わず、フォルダは Web/Wpf のルートから与える。
    /// </summary>
    public interface ICockpitNoteStore
    {
        /// <summary>指定顧客のメモを時系列に読み込む（古い順）。</summary>
        IReadOnlyList<CockpitNoteEntry> Load(string customerId);

        /// <summary>指定顧客にメモを 1 件追加する。</summary>
        void Append(string customerId, CockpitNoteEntry entry);

        /// <summary>指定顧客の既存メモを上書き保存する（編集用）。</summary>
        void Update(string customerId, CockpitNoteEntry entry);

        /// <summary>指定 ID のメモを削除する。</summary>
        void Delete(string customerId, string entryId);

        /// <summary>指定顧客のメモをすべて削除する（顧客削除時に使われる）。</summary>
        void DeleteAll(string customerId);
    }
}
