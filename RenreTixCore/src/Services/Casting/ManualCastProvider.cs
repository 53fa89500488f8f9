/*
 * Accepts six line values declared by the user. It checks that there are exactly six and that each
 * one is a defined `LineValue`, then returns a copy of them with no seed, since nothing random was
 * drawn.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services.Casting;

/// <summary>
/// 手動入力。利用者が宣言した6爻をそのまま受ける。
/// </summary>
public sealed class ManualCastProvider : ICastProvider
{
    public bool CanHandle(CastMethod method) => method == CastMethod.Manual;

    public CastResult Cast(CastRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!CanHandle(request.Method))
        {
            throw new NotSupportedException($"{request.Method} はこのプロバイダでは処理できません（Manual専用）。");
        }

        var lines = request.ManualLines;
        if (lines is null || lines.Count != 6)
        {
            throw new ArgumentException("手動入力には ManualLines（6件）が必要です。", nameof(request));
        }

        // Rejects numbers cast to `LineValue` that are none of its named members.
        if (lines.Any(l => !Enum.IsDefined(l)))
        {
            throw new ArgumentException("ManualLines は 6/7/8/9 のみ指定できます。", nameof(request));
        }

        // `ToArray` copies the input, so later changes to the caller's list do not alter the
        // result.
        return new CastResult(
            request.Method,
            lines.ToArray(),
            null,
            request.CastAt ?? DateTimeOffset.Now,
            request.Question,
            request.Theme);
    }
}
