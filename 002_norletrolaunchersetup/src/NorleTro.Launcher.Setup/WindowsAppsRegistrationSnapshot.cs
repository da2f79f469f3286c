using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using Microsoft.Win32;

namespace NorleTro.Launcher.Setup;

internal sealed record WindowsAppsRegistrationSnapshot(
    bool Existed,
    IReadOnlyList<WindowsAppsRegistrationValue> Values
);

internal sealed record WindowsAppsRegistrationValue(
    string Name,
    object Value,
    RegistryValueKind Kind
);
