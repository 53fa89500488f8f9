/*
 * Immutable note record; EntryId defaults to empty and the store derives one.
 */
namespace RenreTix.Application.Operations;

public sealed record CockpitNoteEntry(DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string EntryId = "");
