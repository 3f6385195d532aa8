namespace JalriTix.Win;

/// <summary>
/// Whether a shortcut is set, already in use, invalid or paused.
/// </summary>
public enum HotkeyState
{
    None,
    Set,
    InUse,
    Invalid,
    Paused,
}
