using System.Text.Json.Serialization;

namespace TalriZa.Core;

/// <summary>
/// Stored by name, so renaming a member breaks existing settings files, while reordering or
/// inserting members is harmless.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TargetKind { Usb, Network, Ftp, Local, StorageBox, DalnozoStorage }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScheduleKind { Manual, Hourly, Daily, Weekly, Monthly, OnUsbConnect, OnStartup, AfterJob, Desktop }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunStatus { Running, Success, Warning, Error, Alarm, Cancelled }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SuccessMail { Never, Always, Weekly }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SmtpSecurity { StartTls, SslTls, None }
