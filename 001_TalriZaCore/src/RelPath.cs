namespace TalriZa.Core;

public static class RelPath
{
    /// <summary>Relative Pfade benutzen '/' als Trenner – einheitlich, portabel,
    /// und derselbe String kann später als Cloud-Key dienen.</summary>
    public static string Combine(params string[] parts) =>
        string.Join("/", parts.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Replace('\\', '/').Trim('/')));

    public static string Parent(string rel)
    {
        int i = rel.LastIndexOf('/');
        // A path with no separator is at the top level, so its parent is the empty string.
        return i < 0 ? "" : rel[..i];
    }
}
