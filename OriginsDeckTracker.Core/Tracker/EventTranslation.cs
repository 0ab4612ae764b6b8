namespace OriginsDeckTracker.Core.Tracker;

/// <summary>
/// How one raw event maps onto a tracker event: the event kind, and the names of the fields that
/// carry each value. The record is positional so a translation row reads as one line of data.
/// </summary>
internal sealed record EventTranslation(
    TrackerEventKind Kind,
    string? CardIdField = null,
    string? RelatedCardIdField = null,
    string? CreateEventIdField = null,
    string? PlayerIdField = null,
    string? ContainerField = null,
    string? KeyPath = null,
    string? NamePath = null,
    string? CreatorField = null,
    string? LabelField = null,
    string? AmountField = null);
