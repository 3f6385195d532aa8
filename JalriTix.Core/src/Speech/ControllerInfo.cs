namespace JalriTix.Core.Speech;

/// <summary>
/// A game controller as Windows lists it: its device path, vendor and product ids, and name.
/// </summary>
public sealed record ControllerInfo(string DevicePath, int VendorId, int ProductId, string Name);
