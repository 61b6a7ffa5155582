/// <summary>
/// Immutable positional records that carry request values; each compares by value, with no checks
/// on its fields.
/// </summary>
internal record ReleaseDto(string JobId);

/// <summary>
/// Password may be left out and is then null; Disk takes any int here.
/// </summary>
internal record DiskRestoreDto(string Image, int Disk, string Confirm, string? Password = null);

internal record MountDto(string Image, bool Mount);

internal record HyperVDto(string Image, string Name, string? Password = null);

internal record SmsDto(string Phone, string Code);

internal record MailCodeDto(string Email, string Code);

internal record HyperVRestoreDto(string Vm, string Stamp, string Folder, string NewName, bool Import);

internal record CheckCfgDto(bool Enabled, string Interval, bool Full);
