/*
 * Declares two immutable records of strings, compared by value rather than by reference.
 */
namespace TalriZa.Service;

public sealed record TrayAction(string Id, string Kind, string Argument);
public sealed record TrayNote(string Id, string Title, string Text, string Level);
