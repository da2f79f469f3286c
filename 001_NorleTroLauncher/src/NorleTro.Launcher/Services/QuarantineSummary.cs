/*
 * Immutable result of a quarantine scan: file count, total bytes and folder path.
 */
namespace NorleTro.Launcher.Services;

public sealed record QuarantineSummary(
    int FileCount,
    long SizeBytes,
    string DirectoryPath);
