using System.Collections.Generic;
using JalriTix.Core.Speech;

namespace JalriTix.Core.Overlay;

/// <summary>
/// The names the speech and overlay bindings are stored under, and the refusals for a
/// binding that clashes with another.
/// </summary>
public static class OverlayBindings
{
    public const string Speech = "speech";
    public const string Open = "overlay";
    public const string Next = "overlay-next";
    public const string Select = "overlay-select";

    /// What a key is FOR, in the same words the GUI labels the row with, so a conflict says
    /// which of the two it is refusing against.
    public static string Purpose(string binding) => binding switch
    {
        Speech => "the spoken debrief",
        Open => "the Setup help overlay",
        Next => "the overlay's Next",
        Select => "the overlay's Select",
        _ => binding,
    };

    public static string AlreadyUsed(string binding) => "Already used for " + Purpose(binding);

    /// <summary>
    /// The refusal for a hotkey: another binding in `taken` (their current bindings)
    /// already holding the same `keys` is a conflict, and the refusal names it.
    /// </summary>
    public static string? HotkeyRefused(string binding, (int Modifiers, int Virtual) keys,
                                        IReadOnlyDictionary<string, (int, int)?> taken)
    {
        foreach (var (other, current) in taken)
            if (other != binding && current is { } c
                && Normal(c.Item1) == Normal(keys.Modifiers) && c.Item2 == keys.Virtual)
                return AlreadyUsed(other);
        return null;
    }

    /// The same refusal for a wheel button.
    public static string? WheelRefused(string binding, WheelBinding button,
                                       IReadOnlyDictionary<string, WheelBinding?> taken)
    {
        foreach (var (other, current) in taken)
            if (other != binding && current is not null && current.SameAs(button))
                return AlreadyUsed(other);
        return null;
    }

    /// Only the low three modifier bits are compared.
    static int Normal(int modifiers) => modifiers & 7;
}
