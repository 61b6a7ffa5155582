using System.Text.Json.Serialization;

namespace TalriZa.Core;

/// <summary>
/// Enums are stored as names in JSON, so renaming a member breaks existing profiles while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BackupMode
{
    /// <summary>Spiegel am Ziel + Versionsordner für Änderungen (Standard).</summary>
    LiveWithVersions,
    /// <summary>Nur Spiegel, ohne Versionen.</summary>
    MirrorOnly,
    /// <summary>Vollsicherung in jedem Lauf.</summary>
    FullEachTime
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobType
{
    /// <summary>Dateien sichern.</summary>
    Files,
    /// <summary>Festplatte <b>bildlich</b> sichern.</summary>
    DiskImage
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ChangeDetection { DateAndSize, Checksum }

/// <summary>Kompression der ZIP-Archive (Datei- und Image-Sicherung).</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CompressionKind { None, Fast, Normal, Maximum }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FtpProtocol { Ftps, Ftp }
