/*
 * Holds the ten stems; their implicit values run from 0 (Jia) to 9 (Gui) in declaration order.
 */
namespace RenreTix.Core.Domain;

/// <summary>十干。</summary>
public enum Stem
{
    Jia, Yi, Bing, Ding, Wu, Ji, Geng, Xin, Ren, Gui,
}
