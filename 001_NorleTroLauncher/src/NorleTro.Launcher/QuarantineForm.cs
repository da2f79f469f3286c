using NorleTro.Launcher.Services;

namespace NorleTro.Launcher;

public sealed class QuarantineForm : Form
{
    private readonly QuarantineService _quarantine;
    private readonly Label _summaryLabel = new();
    private readonly TextBox _locationText = new();

    public QuarantineForm(QuarantineService quarantine)
    {
        _quarantine = quarantine;

        Text = "NorleTro Quarantine";
        Width = 650;
        Height = 310;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(22, 27, 36);
        ForeColor = Color.FromArgb(230, 235, 242);

        var title = new Label
        {
            Text = "Quarantined Files",
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 190, 104),
            AutoSize = true,
            Location = new Point(24, 20)
        };

        var explanation = new Label
        {
            Text = "Files found in the game folder that are not part of the verified release are moved here. The game does not use them.",
            ForeColor = Color.FromArgb(164, 174, 188),
            Location = new Point(28, 62),
            Size = new Size(580, 38)
        };

        _summaryLabel.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        _summaryLabel.AutoSize = true;
        _summaryLabel.Location = new Point(24, 110);

        _locationText.ReadOnly = true;
        _locationText.TabStop = false;
        _locationText.BackColor = Color.FromArgb(34, 41, 52);
        _locationText.ForeColor = ForeColor;
        _locationText.BorderStyle = BorderStyle.FixedSingle;
        _locationText.Location = new Point(28, 140);
        _locationText.Size = new Size(470, 25);

        var openFolder = new Button { Text = "Open Folder", Location = new Point(510, 138), Size = new Size(105, 30) };
        openFolder.Click += (_, _) => Run("Quarantine Folder Could Not Be Opened", _quarantine.OpenDirectory);

        var deleteAll = new Button { Text = "Delete All", Location = new Point(390, 228), Size = new Size(105, 32) };
        deleteAll.Click += (_, _) => Run("Quarantined Files Could Not Be Deleted", _quarantine.DeleteAll);

        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(510, 228), Size = new Size(105, 32) };
        CancelButton = close;

        Controls.AddRange(new Control[]
        {
            title, explanation, _summaryLabel, _locationText, openFolder, deleteAll, close
        });

        Run("Quarantine Could Not Be Read");
    }

    private void Run(string failureCaption, Action? action = null)
    {
        try
        {
            action?.Invoke();
            QuarantineSummary summary = _quarantine.GetSummary();
            _summaryLabel.Text = $"{summary.FileCount} file(s)  |  {summary.SizeBytes:N0} bytes";
            _locationText.Text = summary.DirectoryPath;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                failureCaption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
