/*
 * Builds a pipe-joined key from every consultation field, so identical requests map to the same
 * subject string.
 */
using RenreTix.Core.Domain;
using FortuneKit.Domain;

namespace RenreTix.Application.Readings;

public sealed record BramerelReadingSubject(
    string DisplayName,
    string? CustomerId,
    System.DateTime MomentJst,
    string ProfileId,
    string PurposeId,
    Gender Gender,
    string Question,
    string CastSignature)
{
    /// <summary>
    /// A null CustomerId becomes "-", and the moment uses the round-trip "O" format.
    /// </summary>
    public string SubjectKey => $"{CustomerId ?? "-"}|{DisplayName}|{MomentJst:O}|{ProfileId}|{PurposeId}|{Gender}|{Question}|{CastSignature}";
}
