using RenreTix.Application.Readings;
using RenreTix.Core.Services;
using RenreTix.Text;

namespace RenreTix.Application.Operations;

/// <summary>SNS 映えカードの本文。</summary>
public sealed record SnsCardContent(string Title, string Headline, string SubHeadline,
    IReadOnlyList<(string Key, string Value)> Rows, string Body, string Footnote);
