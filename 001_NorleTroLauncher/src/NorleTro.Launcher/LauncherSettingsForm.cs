/*
 * Shows a settings dialog that edits two launcher preferences and displays the managed game
 * directory. The constructor copies the current flags from the supplied LauncherPreferences into
 * the checkboxes, so the dialog reflects their values at the moment it is built. Save writes the
 * checkbox states back into that same preferences object and persists them, while Cancel and
 * Escape close without touching it. The folder button opens the game directory in Explorer and
 * creates it first.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NorleTro.Launcher.Services;

namespace NorleTro.Launcher;

public sealed class LauncherSettingsForm : Form
{
    private readonly LauncherPreferences _preferences;
    private readonly CheckBox _launchAutomatically = new();
    private readonly CheckBox _closeAfterLaunch = new();

    public LauncherSettingsForm(LauncherPreferences preferences)
    {
        _preferences = preferences;

        Text = "NorleTro Launcher Settings";
        Width = 650;
        Height = 330;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(22, 27, 36);
        ForeColor = Color.FromArgb(230, 235, 242);

        var title = new Label
        {
            Text = "Launcher Settings",
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 190, 104),
            AutoSize = true,
            Location = new Point(24, 20)
        };

        _launchAutomatically.Text = "Start the game automatically when it is ready";
        _launchAutomatically.Checked = preferences.LaunchAutomaticallyWhenReady;
        _launchAutomatically.AutoSize = true;
        _launchAutomatically.Location = new Point(28, 66);

        _closeAfterLaunch.Text = "Close the launcher after the game starts";
        _closeAfterLaunch.Checked = preferences.CloseLauncherAfterGameStarts;
        _closeAfterLaunch.AutoSize = true;
        _closeAfterLaunch.Location = new Point(28, 96);

        var locationLabel = new Label
        {
            Text = "Managed game location",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 140)
        };

        var locationText = new TextBox
        {
            Text = InstallPaths.GameDirectory,
            ReadOnly = true,
            TabStop = false,
            BackColor = Color.FromArgb(34, 41, 52),
            ForeColor = ForeColor,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(28, 166),
            Size = new Size(470, 25)
        };

        var openFolder = new Button
        {
            Text = "Open Folder",
            Location = new Point(510, 164),
            Size = new Size(105, 30)
        };
        // Runs OpenInstallLocation, which is static and reads the path again from InstallPaths
        // rather than from the text box.
        openFolder.Click += (_, _) => OpenInstallLocation();

        var explanation = new Label
        {
            Text = "The launcher manages this location so updates, repair, rollback, and Windows uninstall remain reliable.",
            ForeColor = Color.FromArgb(164, 174, 188),
            Location = new Point(28, 200),
            Size = new Size(580, 38)
        };

        // Cancel carries DialogResult.Cancel, so clicking it closes the form by itself; Save has
        // none, so the form stays open until SavePreferences succeeds and sets OK.
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(390, 248), Size = new Size(105, 32) };
        var save = new Button { Text = "Save", Location = new Point(510, 248), Size = new Size(105, 32) };
        save.Click += (_, _) => SavePreferences();

        // Enter goes to Save's click handler and Escape to Cancel, so keyboard use follows the
        // same success and failure paths as the buttons.
        AcceptButton = save;
        CancelButton = cancel;

        Controls.AddRange(new Control[]
        {
            title, _launchAutomatically, _closeAfterLaunch, locationLabel,
            locationText, openFolder, explanation, cancel, save
        });
    }

    private static void OpenInstallLocation()
    {
        // Creating the directory first means Explorer is handed a folder that exists;
        // CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(InstallPaths.GameDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            ArgumentList = { InstallPaths.GameDirectory },
            UseShellExecute = true
        });
    }

    private void SavePreferences()
    {
        try
        {
            _preferences.LaunchAutomaticallyWhenReady = _launchAutomatically.Checked;
            _preferences.CloseLauncherAfterGameStarts = _closeAfterLaunch.Checked;
            // The preferences object is changed before Save runs, so if Save throws, the in-memory
            // values already hold the new choices even though nothing was persisted.
            _preferences.Save();

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            // On failure the dialog stays open with its DialogResult unchanged, so the user can
            // retry or cancel.
            MessageBox.Show(
                exception.Message,
                "Settings Could Not Be Saved",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
