/*
 * Lets the user pick a folder, starting from an optional folder.
 */
namespace FortuneKit.Presentation.Services;

/// <summary>保存先フォルダを選ばせる。取り消されたら null。</summary>
public interface ISaveLocationPicker
{
    string? PickFolder(string title, string? initialFolder);
}
