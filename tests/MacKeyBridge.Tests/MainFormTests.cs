/*
 * Runs MainForm end to end on the real desktop: a screenshot of a dragged region over a coloured
 * form, two recordings through ffmpeg, and the history list read from the database. Each test
 * answers the windows that MainForm opens (region overlay, editor, message boxes) from inside the
 * click that opens them, and reads fields such as _captureButton, _history and _service by name.
 */
using System.Windows.Forms;
using Xunit;

namespace MacKeyBridge.Tests;

public class MainFormTests
{
    [Fact]
    public void ScreenshotOfADraggedRegionIsEditedSavedAndListed()
    {
        // A borderless form of a known colour, 150 by 100 at (20, 20), gives the screenshot
        // something to match.
        using var colour = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(20, 20, 150, 100),
            BackColor = Color.FromArgb(10, 200, 30)
        };
        colour.Show();
        using var main = new MainForm();
        main.Show();

        Ui.Answer(Ui.Field<Button>(main, "_captureButton").PerformClick, form =>
        {
            if (form is ImageEditorForm)
            {
                Ui.Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.S));
            }
            else
            {
                // The drag from (40, 40) to (100, 80) on the overlay selects a 60 by 40 region.
                Ui.Drag(form, new Point(40, 40), new Point(100, 80));
            }
        });

        var row = Ui.Field<ListView>(main, "_history").Items[0];
        Assert.Equal("screenshot", row.Text);
        using var saved = new Bitmap(row.SubItems[2].Text);
        Assert.Equal(new Size(60, 40), saved.Size);
        // With the virtual screen at (0, 0), saved pixel (30, 20) is desktop (70, 60), which lies
        // inside the coloured form's area from 20 to 170 by 20 to 120.
        Assert.Equal(colour.BackColor.ToArgb(), saved.GetPixel(30, 20).ToArgb());
    }

    [Fact]
    public void RecordingOfAnOddSizedRegionLeavesAnMp4AndAVideoRow()
    {
        using var main = new MainForm();
        main.Show();
        var record = StartRecording(main);
        // The button reads Dừng quay only once the recording has started.
        Assert.Equal("Dừng quay", record.Text);

        record.PerformClick();
        // A failure shows a message box; closing it lets the wait below time out.
        Ui.Answer(() => Ui.WaitFor(() => record.Text == "Quay màn hình"), form => form.Close());

        var row = Ui.Field<ListView>(main, "_history").Items[0];
        Assert.Equal("video", row.Text);
        Assert.True(new FileInfo(row.SubItems[2].Text).Length > 0);
    }

    [Fact]
    public void ClosingDuringARecordingStillSavesTheVideoAndItsRow()
    {
        // This is not in a using, because Close disposes the shown form; the test then reads the
        // rows through a second CaptureDatabase.
        var main = new MainForm();
        main.Show();
        StartRecording(main);
        var path = Ui.Field<string>(Ui.Field<CaptureService>(main, "_service"), "_recordingPath");

        main.Close();

        using var database = new CaptureDatabase();
        // The video row arrives after Close returns, once the recording has ended, so the test
        // polls until the newest row has this path.
        Ui.WaitFor(() => database.GetRecent(1).FirstOrDefault()?.Path == path);
        Assert.Equal("video", database.GetRecent(1)[0].Type);
        Assert.True(new FileInfo(path).Length > 0);
    }

    [Fact]
    public void MainWindowListsTheHistoryNewestFirst()
    {
        // The block disposes the database before MainForm opens, and the older row is added first,
        // so newest first means video, then screenshot.
        using (var database = new CaptureDatabase())
        {
            database.Add("screenshot", "/older.png", new Rectangle(1, 2, 3, 4));
            database.Add("video", "/newer.mp4", new Rectangle(1, 2, 4, 4));
        }

        using var main = new MainForm();
        main.Show();

        var items = Ui.Field<ListView>(main, "_history").Items;
        Assert.Equal(["video", "/newer.mp4"], [items[0].Text, items[0].SubItems[2].Text]);
        Assert.Equal(["screenshot", "/older.png"], [items[1].Text, items[1].SubItems[2].Text]);
    }

    private static Button StartRecording(MainForm main)
    {
        var record = Ui.Field<Button>(main, "_recordButton");
        Ui.Answer(() =>
        {
            record.PerformClick();
            // The click returns about one and a half seconds into the recording, while the overlay
            // and any failure box are answered.
            var end = DateTime.Now.AddSeconds(1.5);
            Ui.WaitFor(() => DateTime.Now > end);
        }, form =>
        {
            // 101 by 77: the encoder refuses odd sizes, so this needs StartRecording's even
            // rounding. A failure's message box is closed.
            if (form.GetType().Name == "RegionOverlay")
            {
                Ui.Drag(form, new Point(10, 10), new Point(111, 87));
            }
            else
            {
                form.Close();
            }
        });
        return record;
    }
}
