/*
 * A provider declares which cast methods it can handle and produces a cast result from a request.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services.Casting;

/// <summary>卦の与え方。投げるか・指定するか。</summary>
public interface ICastProvider
{
    bool CanHandle(CastMethod method);
    CastResult Cast(CastRequest request);
}
