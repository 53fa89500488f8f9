namespace RenreTix.Core.Domain;

/// <summary>日干支の切り替わり時刻。</summary>
public enum DayBoundaryMode
{
    /// <summary>23:00以後を翌日として扱う。</summary>
    LateZiNextDay,
    /// <summary>0:00で日が替わる。</summary>
    Midnight,
}
