namespace TalriZa.Core;

/// <summary>
/// One measurement of a job's target usage (total and current files) at a UTC time.
/// </summary>
public sealed record StoragePoint(DateTime Utc, long Total, long Current);
