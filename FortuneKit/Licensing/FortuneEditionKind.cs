namespace FortuneKit.Licensing;

/// <summary>製品エディションの区分（Pro / Premium）。</summary>
public enum FortuneEditionKind
{
    Pro,

    Premium
}
