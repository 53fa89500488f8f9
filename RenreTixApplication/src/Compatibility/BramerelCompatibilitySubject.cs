/*
 * Records that identify the two people and the reading context behind a compatibility document.
 */
using FortuneKit.Domain;

namespace RenreTix.Application.Compatibility;

public sealed record BramerelCompatibilityPerson(string DisplayName, string? CustomerId, Gender Gender);

public sealed record BramerelCompatibilitySubject(
    BramerelCompatibilityPerson PersonA,
    BramerelCompatibilityPerson PersonB,
    DateTime MomentJst,
    string ProfileId,
    string? Question,
    string CastSignature)
{
    /// <summary>
    /// Missing customer ids become "-", and a null question leaves an empty field. MomentJst uses
    /// the round-trip "O" format, so the key changes with any change to these fields.
    /// </summary>
    public string SubjectKey => $"{PersonA.CustomerId ?? "-"}:{PersonA.DisplayName}:{PersonA.Gender}|{PersonB.CustomerId ?? "-"}:{PersonB.DisplayName}:{PersonB.Gender}|{MomentJst:O}|{ProfileId}|{Question}|{CastSignature}";
}
