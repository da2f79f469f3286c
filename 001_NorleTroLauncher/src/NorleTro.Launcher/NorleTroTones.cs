using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using NorleTro.Launcher.Models;
using NorleTro.Launcher.Services;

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
