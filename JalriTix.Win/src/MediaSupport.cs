namespace JalriTix.Win;

/// <summary>
/// Whether this machine can encode H.264, for the Record session picker.
///
/// Decided on the Media Foundation H.264 encoder DLL being present in the system
/// folder rather than on which encoders Media Foundation advertises.
///
/// Checking for mfplat.dll as well rules out a stray encoder DLL without the MF
/// runtime, e.g. Windows N installs where the Media Feature Pack was not added.
/// </summary>
public static class MediaSupport
{
    public static bool VideoEncodingAvailable => Available.Value;

    private static readonly Lazy<bool> Available = new(() =>
    {
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        return File.Exists(Path.Combine(system, "mfplat.dll"))
            && File.Exists(Path.Combine(system, "mfh264enc.dll"));
    });
}
