/*
 * Immutable snapshot of an update's status text and its bytes received out of the total.
 */
namespace NorleTro.Launcher.Services;

public sealed record UpdateProgress(string Status, long BytesReceived, long BytesTotal);
