/*
 * Two internal enums naming the styles a button or a progress display can take.
 */
namespace NorleTro.Launcher;

internal enum NorleTroButtonTone
{
    Primary,
    Secondary,
    Quiet,
    Danger,
}

internal enum NorleTroProgressTone
{
    Active,
    Ready,
    Error,
}
