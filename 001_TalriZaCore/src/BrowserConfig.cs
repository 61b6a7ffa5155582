namespace TalriZa.Core;

// Browser part of a backup job: which profiles are backed up.
public sealed class BrowserConfig
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Holds the Id values of the profiles picked for backup.
    /// </summary>
    public List<string> Profiles { get; set; } = new();   // BrowserProfile.Id
    public bool History { get; set; } = true;
}
