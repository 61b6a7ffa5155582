namespace TalriZa.Core;

/// <summary>
/// Eltern-Referenz einer Differencing-VHDX: die DataWriteGuid des Vorgänger-Images
/// und der dateiname-relative Pfad.
/// </summary>
public sealed record VhdxParentLink(Guid ParentDataWriteGuid, string RelativeName);
