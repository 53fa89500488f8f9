/*
 * Asks the user a yes-or-no question and returns the answer.
 */
namespace FortuneKit.Presentation.Services;

/// <summary>はい／いいえを尋ねる確認（はいなら true）。</summary>
public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}
