/*
 * Immutable, value-compared record of a process id, optional program file and IsPassword flag.
 */
namespace MilaVan.Expansion;

internal sealed record Target(uint ProcessId, string? ProgramFile, bool IsPassword);
