/*
 * Records capture whether a registry key existed and each of its values.
 */
using Microsoft.Win32;

namespace NorleTro.Launcher.Setup;

internal sealed record WindowsAppsRegistrationSnapshot(
    bool Existed,
    IReadOnlyList<WindowsAppsRegistrationValue> Values
);

/// <summary>
/// Kind keeps the registry type next to the raw Value object.
/// </summary>
internal sealed record WindowsAppsRegistrationValue(
    string Name,
    object Value,
    RegistryValueKind Kind
);
