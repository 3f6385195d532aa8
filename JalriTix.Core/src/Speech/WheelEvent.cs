/*
 * Wheel events. None comes first, so an unset value reads as None.
 */
namespace JalriTix.Core.Speech;

public enum WheelEvent
{
    None,
    Pressed,
    Captured,
}
