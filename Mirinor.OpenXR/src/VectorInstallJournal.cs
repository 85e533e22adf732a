namespace Mirinor.OpenXR;

/// <summary>An install journal holding the previous installation, the saved configuration and framegen file contents, and the layer registrations.</summary>
public sealed record VectorInstallJournal(
  string RequestedKey,
  Installation Previous,
  byte[] Configuration,
  byte[] OriginalFramegen,
  byte[] LastFramegen,
  List<LayerRegistration> Registrations)
{
  /// <summary>
  /// Defaults to "Install" when the creator sets no other operation.
  /// </summary>
  public string Operation { get; init; } = "Install";
  /// <summary>
  /// Null unless an initializer sets it.
  /// </summary>
  public string? RequestedDirectory { get; init; }
}
