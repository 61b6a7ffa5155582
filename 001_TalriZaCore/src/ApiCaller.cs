using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalriZa.Core;

/// <summary>Identität des aufrufenden Benutzers für die Berechtigungsprüfung im Dienst.</summary>
public sealed record ApiCaller(bool Known, bool Admin, string User);
