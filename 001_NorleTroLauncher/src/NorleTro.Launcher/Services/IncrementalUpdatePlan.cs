/*
 * Holds manifest entries split into reusable and required lists, with the number of bytes still to
 * download.
 */
using System.Collections.Generic;
using NorleTro.Launcher.Models;

namespace NorleTro.Launcher.Services;

public sealed record IncrementalUpdatePlan(
    IReadOnlyList<RuntimeFileManifestEntry> ReusableFiles,
    IReadOnlyList<RuntimeFileManifestEntry> RequiredFiles,
    long DownloadBytes);
