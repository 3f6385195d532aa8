/*
 * Three overlay states. Closed comes first, so it is the default value.
 */
namespace JalriTix.Core.Overlay;

public enum OverlayState
{
    Closed,
    Open,
    Pinned,
}
