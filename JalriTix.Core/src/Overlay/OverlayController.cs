using System;

namespace JalriTix.Core.Overlay;

/// <summary>
/// The stage's help screen, opened and closed by a hotkey.
/// <para>
/// The overlay is never shown while a stage is in progress, and a stage that starts takes
/// down whatever is showing.
/// </para>
/// <para>
/// <b>Pinned</b>: a line kept on screen in one corner once the overlay itself is hidden.
/// </para>
/// </summary>
public sealed class OverlayController
{
    /// Where a pin is anchored.
    public const string TopLeft = "top-left";
    public const string TopRight = "top-right";
    public const string BottomLeft = "bottom-left";
    public const string BottomRight = "bottom-right";
    public static readonly string[] Corners = [TopLeft, TopRight, BottomLeft, BottomRight];

    /// <summary>
    /// What is reported when the game is in exclusive fullscreen and the overlay cannot
    /// show over it.
    /// </summary>
    public static string ExclusiveText(string game) =>
        "The overlay couldn't show over " + game + ": it is in exclusive fullscreen. "
        + "Set the game to borderless or windowed.";

    public OverlayController(IOverlayHost host, Func<bool> stageInProgress, Func<string> corner)
    {
        _host = host;
        _stageInProgress = stageInProgress;
        _corner = corner;
    }

    public OverlayState State { get; private set; } = OverlayState.Closed;

    /// Who opened the overlay, while it is open.
    public OverlayOpenedBy? OpenedBy { get; private set; }

    public string? Problem { get; private set; }

    private readonly IOverlayHost _host;
    private readonly Func<bool> _stageInProgress;
    private readonly Func<string> _corner;
    private readonly object _gate = new();

    /// <summary>
    /// The hotkey: opens the overlay for whoever pressed it, and closes it again when it is
    /// open or pinned.
    /// <para>
    /// Does nothing while a stage is in progress. When the game is in exclusive fullscreen
    /// the overlay stays shut and <see cref="Problem"/> says why.
    /// </para>
    /// </summary>
    public void Toggle(OverlayOpenedBy by)
    {
        lock (_gate)
        {
            // No window over a stage.
            if (_stageInProgress()) return;

            switch (State)
            {
                case OverlayState.Open:
                    _host.Hide(restoreFocus: OpenedBy == OverlayOpenedBy.Keyboard);
                    Closed();
                    return;
                case OverlayState.Pinned:
                    _host.HidePinned();
                    Closed();
                    return;
            }
            if (_host.ExclusiveFullscreenGame() is { } exclusiveGame)
            {
                Problem = ExclusiveText(exclusiveGame);
                return;
            }
            Problem = null;
            _host.Show(by);
            State = OverlayState.Open;
            OpenedBy = by;
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            if (State != OverlayState.Open) return;
            _host.Hide(restoreFocus: OpenedBy == OverlayOpenedBy.Keyboard);
            Closed();
        }
    }

    /// <summary>
    /// Hides the open overlay and keeps <paramref name="change"/>, with
    /// <paramref name="backup"/> when there is one, pinned in the configured corner.
    /// <para>
    /// Refuses when the overlay is not open, a stage is in progress, or there is nothing
    /// to pin.
    /// </para>
    /// </summary>
    public bool Pin(string? change, string? backup)
    {
        lock (_gate)
        {
            if (State != OverlayState.Open || _stageInProgress() || string.IsNullOrWhiteSpace(change))
                return false;
            _host.Hide(restoreFocus: OpenedBy == OverlayOpenedBy.Keyboard);
            // An unknown corner falls back to the top right.
            string corner = Array.IndexOf(Corners, _corner()) >= 0 ? _corner() : TopRight;
            _host.ShowPinned(change.Trim(), string.IsNullOrWhiteSpace(backup) ? null : backup.Trim(), corner);
            State = OverlayState.Pinned;
            OpenedBy = null;
            return true;
        }
    }

    public void Next()
    {
        lock (_gate) { if (State == OverlayState.Open && !_stageInProgress()) _host.Next(); }
    }

    public void Select()
    {
        lock (_gate) { if (State == OverlayState.Open && !_stageInProgress()) _host.Select(); }
    }

    /// <summary>
    /// A stage opened: whatever is showing, the overlay or a pin, is taken down.
    /// </summary>
    public void StageStarted()
    {
        lock (_gate)
        {
            if (State == OverlayState.Open) _host.Hide(restoreFocus: false);
            if (State == OverlayState.Pinned) _host.HidePinned();
            Closed();
        }
    }

    /// <summary>
    /// Polled by the host: once a stage is found in progress while anything is showing,
    /// it is taken down as <see cref="StageStarted"/> does.
    /// </summary>
    public void Tick()
    {
        if (State != OverlayState.Closed && _stageInProgress()) StageStarted();
    }

    private void Closed()
    {
        State = OverlayState.Closed;
        OpenedBy = null;
    }
}
