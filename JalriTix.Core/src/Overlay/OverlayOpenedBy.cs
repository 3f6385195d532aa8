/*
 * Records whether the overlay was opened from the keyboard or from the wheel.
 */
namespace JalriTix.Core.Overlay;

public enum OverlayOpenedBy
{
    Keyboard,
    Wheel,
}
