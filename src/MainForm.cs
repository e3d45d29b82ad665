using System.Drawing;
using System.Windows.Forms;

namespace MacKeyBridge;

/// <summary>
/// Main window: takes a screenshot or a recording of a dragged region and lists the capture
/// history. It owns the one CaptureDatabase and the CaptureService over it.
/// </summary>
internal sealed class MainForm : Form
{
    private const string RecordText = "Quay màn hình";
    private readonly CaptureDatabase _database = new();
    private readonly CaptureService _service;
    private readonly Button _captureButton = new() { Text = "Chụp màn hình", AutoSize = true };
    private readonly Button _recordButton = new() { Text = RecordText, AutoSize = true };
    private readonly ListView _history = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
    // True from the start of a recording until its end reaches the UI thread.
    private bool _recordingPending;

    public MainForm()
    {
        _service = new CaptureService(_database);
        Text = "MacKeyBridge";
        ClientSize = new Size(760, 420);
        StartPosition = FormStartPosition.CenterScreen;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        buttons.Controls.AddRange([_captureButton, _recordButton]);
        _captureButton.Click += (_, _) => TakeScreenshot();
        _recordButton.Click += (_, _) => ToggleRecording();
        _history.Columns.Add("Loại", 90);
        _history.Columns.Add("Thời gian", 150);
        _history.Columns.Add("Đường dẫn", 500);
        Controls.Add(_history);
        Controls.Add(buttons);
        // The recorder raises these on its own thread.
        _service.RecordingFinished += Service_RecordingFinished;
        _service.RecordingFailed += Service_RecordingFailed;
        RefreshHistory();
    }

    private void TakeScreenshot()
    {
        var region = SelectRegion();
        if (region is null)
        {
            Show();
            return;
        }

        using var bitmap = _service.CaptureScreenshot(region.Value);
        Show();
        using var editor = new ImageEditorForm(bitmap);
        if (editor.ShowDialog(this) != DialogResult.OK || editor.ResultImage is null)
        {
            return;
        }

        using (editor.ResultImage)
        {
            _service.SaveScreenshot(editor.ResultImage, region.Value);
        }

        RefreshHistory();
    }

    private void ToggleRecording()
    {
        if (_service.IsRecording)
        {
            // The button comes back when the recorder reports the end of the file.
            _recordButton.Enabled = false;
            _service.StopRecording();
            return;
        }

        var region = SelectRegion();
        Show();
        if (region is null)
        {
            return;
        }

        _recordingPending = true;
        _recordButton.Text = "Dừng quay";
        _service.StartRecording(region.Value, Screen.FromRectangle(region.Value));
    }

    private void Service_RecordingFinished(string path) => BeginInvoke((MethodInvoker)(() =>
    {
        ResetRecordButton();
        RefreshHistory();
    }));

    private void Service_RecordingFailed(string error) => BeginInvoke((MethodInvoker)(() =>
    {
        ResetRecordButton();
        MessageBox.Show(this, error, "Quay màn hình thất bại", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }));

    private void ResetRecordButton()
    {
        _recordingPending = false;
        _recordButton.Text = RecordText;
        _recordButton.Enabled = true;
    }

    private void RefreshHistory()
    {
        _history.Items.Clear();
        // A negative count lists every row, newest first.
        foreach (var record in _database.GetRecent(-1))
        {
            _history.Items.Add(new ListViewItem([record.Type, record.CreatedAt.ToLocalTime().ToString("g"), record.Path]));
        }
    }

    /// <summary>
    /// Hides this window and lets the user drag a region over a still picture of the desktop.
    /// Returns the region in desktop coordinates, or null when it is cancelled or empty. The
    /// caller shows the window again.
    /// </summary>
    private Rectangle? SelectRegion()
    {
        Hide();
        WaitForRepaint();
        using (var desktop = _service.CaptureScreenshot(SystemInformation.VirtualScreen))
        using (var overlay = new RegionOverlay(desktop))
        {
            if (overlay.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            // The overlay is gone before the caller captures what lies under it.
            overlay.Hide();
            WaitForRepaint();
            return overlay.Selection;
        }
    }

    private static void WaitForRepaint()
    {
        Application.DoEvents();
        Thread.Sleep(250);
        Application.DoEvents();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _service.RecordingFinished -= Service_RecordingFinished;
        _service.RecordingFailed -= Service_RecordingFailed;
        if (_recordingPending)
        {
            // Dispose only asks for the stop; the recording's end still writes its row, so the
            // database is disposed after that.
            _service.RecordingFinished += _ => _database.Dispose();
            _service.RecordingFailed += _ => _database.Dispose();
        }
        else
        {
            _database.Dispose();
        }

        _service.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Borderless, top-most form over the whole virtual screen. A drag selects, Escape or an empty
    /// drag cancels.
    /// </summary>
    private sealed class RegionOverlay : Form
    {
        private Point _start;
        private Rectangle _selection;
        private bool _dragging;

        public RegionOverlay(Image desktop)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = SystemInformation.VirtualScreen;
            BackgroundImage = desktop;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
        }

        /// <summary>The selection in desktop coordinates.</summary>
        public Rectangle Selection => new(_selection.X + Left, _selection.Y + Top, _selection.Width, _selection.Height);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _start = e.Location;
            _selection = Rectangle.Empty;
            _dragging = e.Button == MouseButtons.Left;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            _selection = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y), Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            OnMouseMove(e);
            _dragging = false;
            DialogResult = _selection.Width > 0 && _selection.Height > 0 ? DialogResult.OK : DialogResult.Cancel;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawString("Kéo để chọn vùng, Esc để hủy", Font, Brushes.White, 12, 12);
            using var pen = new Pen(Color.Red, 2);
            e.Graphics.DrawRectangle(pen, _selection);
        }
    }
}
