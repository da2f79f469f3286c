using NorleTro.Launcher.Services;

namespace NorleTro.Launcher;

/// <summary>
/// Holds a lock on a file in the state folder for as long as this launcher runs,
/// and brings its window to the front when another launcher start asks for it.
/// </summary>
internal sealed class LauncherInstanceGuard : IDisposable
{
    private static readonly string LockFile = Path.Combine(InstallPaths.StateDirectory, "launcher.lock");
    private static readonly string ActivationRequestFile = Path.Combine(InstallPaths.StateDirectory, "launcher.activate");
    private readonly FileStream _lock;
    private readonly System.Windows.Forms.Timer _activationTimer = new() { Interval = 500 };

    private LauncherInstanceGuard(FileStream lockStream)
    {
        _lock = lockStream;
        _activationTimer.Tick += (_, _) => AnswerActivationRequest();
        _activationTimer.Start();
    }

    public static LauncherInstanceGuard? TryAcquire()
    {
        Directory.CreateDirectory(InstallPaths.StateDirectory);
        FileStream? lockStream = null;
        try
        {
            lockStream = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            lockStream.Lock(0, 1);
            return new LauncherInstanceGuard(lockStream);
        }
        catch (IOException)
        {
            lockStream?.Dispose();
            return null;
        }
    }

    public static void ActivateExistingWindow()
    {
        File.WriteAllText(ActivationRequestFile, Environment.ProcessId.ToString());
    }

    private static void AnswerActivationRequest()
    {
        if (!File.Exists(ActivationRequestFile))
        {
            return;
        }

        File.Delete(ActivationRequestFile);
        Form? window = Application.OpenForms.Cast<Form>().FirstOrDefault();
        if (window is null)
        {
            return;
        }

        if (window.WindowState == FormWindowState.Minimized)
        {
            window.WindowState = FormWindowState.Normal;
        }

        window.Activate();
    }

    public void Dispose()
    {
        _activationTimer.Dispose();
        _lock.Dispose();
    }
}
