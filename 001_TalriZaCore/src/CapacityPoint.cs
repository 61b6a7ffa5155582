/*
 * Immutable record pairing a timestamp with one disk's total and free capacity.
 */
namespace TalriZa.Core;

public sealed record CapacityPoint(DateTime Utc, string Disk, long Total, long Free);
