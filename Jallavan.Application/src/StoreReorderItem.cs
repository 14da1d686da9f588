using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Store-detail row: a suggestion evaluation joined with any advisory previously produced for it. CB-B9b -
/// the store screen shows the suggestion (even NONE) alongside its advisory status/id; with no persisted
/// advisory the row is the suggestion alone (the advisory columns are NULL).
/// </summary>
public sealed record StoreReorderItem(
    ReorderSuggestionResult Suggestion,
    Guid? AdvisoryId,
    CommercialAdvisoryStatus? AdvisoryStatus);
