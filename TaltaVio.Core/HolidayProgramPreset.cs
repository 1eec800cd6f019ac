/*
 * Immutable record holding a preset's id, name and creation timestamp.
 */
namespace TaltaVio.Core;

public sealed record HolidayProgramPreset(Guid Id, string Name, DateTimeOffset CreatedAtUtc);
