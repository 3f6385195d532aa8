using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTix.Core.Speech;

/// Telling two devices of the same make apart: how nearly a connected device reports itself like the one remembered,
/// by path, by the hardware part of its path, and by vendor & product.
public static class WheelDevices
{
    public static int Match(WheelBinding binding, ControllerInfo device)
    {
        if (device.VendorId != binding.VendorId || device.ProductId != binding.ProductId) return 0;
        if (string.Equals(device.DevicePath, binding.DevicePath, StringComparison.OrdinalIgnoreCase)) return 3;
        // Two devices of the same make (two identical wheels) both match by vendor & product, so settle which one this
        // binding was taken from by the second '#'-separated field of its path.
        var model = HardwarePart(device.DevicePath);
        return model != null && string.Equals(model, HardwarePart(binding.DevicePath), StringComparison.OrdinalIgnoreCase) ? 2 : 1;
    }

    /// The connected device that reports itself most like this binding - exact path first, else its own model - or none.
    public static ControllerInfo? Find(WheelBinding binding, IEnumerable<ControllerInfo> connected) =>
        connected.Select(d => (d, score: Match(binding, d))).Where(x => x.score > 0).OrderByDescending(x => x.score).Select(x => x.d).FirstOrDefault();

    private static string? HardwarePart(string path)
    {
        var parts = path.Split('#');
        return parts.Length >= 3 ? parts[1] : null;
    }
}
