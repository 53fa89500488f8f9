/*
 * Fixes each presentation theme to an explicit number from zero to three.
 */
namespace RenreTix.Presentation.ViewModels;

/// <summary>発表向けモードの発表テーマ（卦の全体像→六爻の読み方→用神の強さ→タイミングのめやす）。</summary>
public enum PresentationTheme
{
    HexagramOverview = 0,
    SixLines = 1,
    YongStrength = 2,
    Timing = 3
}
