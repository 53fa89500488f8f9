/*
 * Works on the whole MailTemplateSet at once. Callers Load it, change it, then Save the entire set
 * back.
 */

namespace RenreTix.Application.Operations
{
    /// <summary>
    /// メールテンプレートの永続ストア抽象（フォルダから切り離す）。
    /// 既定テンプレートと多言語組を上書き保存できる。
    /// </summary>
    public interface IMailTemplateStore
    {
        MailTemplateSet Load();
        void Save(MailTemplateSet templates);
    }
}
