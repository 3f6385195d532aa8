using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalriTix.Core.Speech;

/// One device button, remembered together with the device it belongs to.
public sealed record WheelBinding(string DevicePath, int VendorId, int ProductId, string DeviceName, int Button)
{
    [JsonIgnore]
    public string ButtonLabel => HatSwitch.Label(Button);

    public bool SameAs(WheelBinding other) => Button == other.Button
        && WheelDevices.Match(this, new ControllerInfo(other.DevicePath, other.VendorId, other.ProductId, other.DeviceName)) >= 2;
}

/// PC joysticks report a hat switch as one [Min..Max] value, 8 or 4 positions; a value outside it when none is held.
public static class HatSwitch
{
    public const int Up = 1001, Right = 1002, Down = 1003, Left = 1004;
    public static readonly int[] Directions = { Up, Right, Down, Left };

    public static IEnumerable<int> Held(int value, int logicalMin, int logicalMax)
    {
        var positions = logicalMax - logicalMin + 1;
        var position = value - logicalMin;
        if (position < 0 || position >= positions || (positions != 8 && positions != 4)) yield break;
        var eighth = positions == 4 ? position * 2 : position;
        if (eighth is 0 or 1 or 7) yield return Up;
        if (eighth is 1 or 2 or 3) yield return Right;
        if (eighth is 3 or 4 or 5) yield return Down;
        if (eighth is 5 or 6 or 7) yield return Left;
    }

    public static string Label(int button) => button switch
    {
        Up => "D-pad up", Right => "D-pad right", Down => "D-pad down", Left => "D-pad left", _ => $"Button {button}",
    };
}
