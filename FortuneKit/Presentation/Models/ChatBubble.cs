/*
 * One chat message for the screen. Its members are init-only, so a bubble cannot change after it
 * is created.
 */
namespace FortuneKit.Presentation.Models;

/// <summary>アシスタント画面の吹き出し1つ。IsUser が false ならアシスタント、IsWelcome は最初の挨拶。</summary>
public sealed class ChatBubble
{
    public bool IsUser { get; init; }
    public bool IsWelcome { get; init; }
    public string Text { get; init; } = "";
}
