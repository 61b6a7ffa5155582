namespace TalriZa.Core;

// A browser profile found on the PC.
public sealed record BrowserProfile(string Id, string Browser, string Kind, string User, string ProfileName,
    string Path, string LocalState)
{
    // Name shown in the tree / in the restore table.
    public string Label => $"{Browser} – {User} – {ProfileName}";
}
