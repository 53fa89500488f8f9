/*
 * Sealed positional records hold catalogue texts, each a fixed set of string fields with value
 * equality, so two entries with identical fields compare equal.
 */
namespace RenreTix.Text.Models;

public sealed record YongStateEntry(
  string Relative,
  string State,
  string Purpose,
  string Text)
{
  /// <summary>
  /// Joins the three fields with pipes in fixed order, so Relative "A", State "B", Purpose "C"
  /// gives "A|B|C".
  /// </summary>
  public string Key => $"{Relative}|{State}|{Purpose}";
}

public sealed record BeastEntry(
  string Beast,
  string Position,
  string Text);

public sealed record ShapeEntry(
  string Id,
  string Name,
  string Text);

public sealed record ChangeEntry(
  string Id,
  string Name,
  string Text);

public sealed record TimingEntry(
  string RuleId,
  string KindLabel,
  string Text);

public sealed record RelationEntry(
  string Kind,
  string Key,
  string Text);

public sealed record FortuneEntry(
  string Scope,
  string Target,
  string Level,
  string Text);

public sealed record GlossaryEntry(
  string Term,
  string Meaning);
