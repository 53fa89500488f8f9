/*
 * Holds the twelve branches; their implicit values run from 0 (Zi) to 11 (Hai) in declaration
 * order.
 */
namespace RenreTix.Core.Domain;

/// <summary>十二支。</summary>
public enum Branch
{
    Zi, Chou, Yin, Mao, Chen, Si, Wu, Wei, Shen, You, Xu, Hai,
}
