namespace DesktopPlanroom;

public class SplashScreen : Form
{
    private PictureBox _pictureBox = null!;
    private Label _statusLabel = null!;
    private Label _versionLabel = null!;

    public SplashScreen()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        SuspendLayout();

        // Form settings - use a standard size that works well on all screens
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;

        // Load the image first to get its actual dimensions
        var splashImage = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", "splash.png"));
        ClientSize = splashImage.Size;

        // PictureBox with the splash image - fill the entire form
        _pictureBox = new PictureBox
        {
            Image = splashImage,
            SizeMode = PictureBoxSizeMode.StretchImage,
            Location = new Point(0, 0),
            Size = ClientSize
        };
        Controls.Add(_pictureBox);

        // Status label for progress updates (overlaid on image at bottom)
        _statusLabel = new Label
        {
            Text = "Loading...",
            AutoSize = false,
            Size = new Size(ClientSize.Width, 20),
            Location = new Point(0, ClientSize.Height - 50),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(59, 130, 180),
            Font = new Font("Segoe UI", 9, FontStyle.Regular)
        };
        Controls.Add(_statusLabel);
        _statusLabel.BringToFront();

        // Version label (overlaid on image at bottom)
        _versionLabel = new Label
        {
            Text = $"Version {GetVersion()}",
            AutoSize = false,
            Size = new Size(ClientSize.Width, 16),
            Location = new Point(0, ClientSize.Height - 28),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 8, FontStyle.Regular)
        };
        Controls.Add(_versionLabel);
        _versionLabel.BringToFront();

        ResumeLayout(false);
    }

    public void SetStatus(string status)
    {
        if (InvokeRequired)
        {
            // Invoke blocks until the UI thread has run the re-entered call, which then takes the
            // direct path.
            Invoke(new Action(() => SetStatus(status)));
            return;
        }
        _statusLabel.Text = status;
        // Pumps pending messages so the new text paints while the UI thread is busy starting up.
        Application.DoEvents(); // Allow UI to update
    }

    private static string GetVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
    }

    protected override void Dispose(bool disposing)
    {
        // The PictureBox doesn't dispose its image, which holds splash.png open.
        if (disposing) _pictureBox.Image?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Draw rectangle around the form to match the image border
        using (var pen = new Pen(Color.FromArgb(59, 130, 180), 2))
        {
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
