/*
 * Defines the overlay host: show or hide it, show or hide a pinned panel given three strings, and
 * step with Next and Select.
 */
namespace JalriTix.Core.Overlay;

public interface IOverlayHost
{
    string ExclusiveFullscreenGame();

    void Show(OverlayOpenedBy by);

    void Hide(bool restoreFocus);

    void ShowPinned(string change, string backup, string corner);

    void HidePinned();

    void Next();

    void Select();
}
