/*
 * Immutable record with value equality for one dated occurrence of a holiday definition.
 */
namespace TaltaVio.Core;

public sealed record CustomHolidayOccurrence(Guid DefinitionId, DateOnly Date, string Name, bool RecursAnnually);
