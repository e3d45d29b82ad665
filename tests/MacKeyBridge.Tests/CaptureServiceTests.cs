/*
 * Exercises CaptureService over a CaptureDatabase: how screenshot files are named within one
 * second, a recording that ffmpeg rejects, and a recording whose stop overlaps a new start and a
 * dispose. The recording tests wait on the service's events with a 20-second limit, because those
 * events arrive from the recorder's own thread and not from the test's thread.
 */
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MacKeyBridge.Tests;

public class CaptureServiceTests
{
    [Fact]
    public void ScreenshotsWithinOneSecondGetASuffixInsteadOfOverwriting()
    {
        using var database = new CaptureDatabase();
        using var service = new CaptureService(database);
        using var bitmap = new Bitmap(4, 4);

        // Three saves span at most two seconds, so two of them share a time stamp.
        var paths = Enumerable.Range(0, 3).Select(_ => service.SaveScreenshot(bitmap, new Rectangle(0, 0, 4, 4))).ToList();

        // Three distinct paths show that no save overwrote another, and at least one path carries
        // the _1 suffix of a second save in the same second.
        Assert.Equal(3, paths.Distinct().Count());
        Assert.Contains(paths, path => path.EndsWith("_1.png"));
        Assert.All(paths, path => Assert.True(File.Exists(path)));
    }

    [Fact]
    public void RecordingThatTheRecorderRefusesReportsTheErrorAndWritesNoRow()
    {
        using var database = new CaptureDatabase();
        using var service = new CaptureService(database);
        // The newest row is read before the start so that it can be compared with the newest row
        // afterwards; a row written by the failed recording would make the two differ.
        var before = database.GetRecent(1).FirstOrDefault();
        string? error = null;
        using var failed = new ManualResetEventSlim();
        service.RecordingFailed += message =>
        {
            error = message;
            failed.Set();
        };

        // Outside every screen, so ffmpeg cannot grab it.
        service.StartRecording(new Rectangle(9000, 9000, 100, 100), Screen.PrimaryScreen);

        Assert.True(failed.Wait(TimeSpan.FromSeconds(20)));
        Assert.False(service.IsRecording);
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Equal(before, database.GetRecent(1).FirstOrDefault());
    }

    [Fact]
    public void RecordingStillFinishingKeepsItsRowThroughAStartAndADispose()
    {
        using var database = new CaptureDatabase();
        // This is not in a using, because the test disposes the service itself mid-run and still
        // reads IsRecording afterwards.
        var service = new CaptureService(database);
        using var finished = new ManualResetEventSlim();
        service.RecordingFinished += _ => finished.Set();
        service.StartRecording(new Rectangle(0, 0, 100, 100), Screen.PrimaryScreen);
        // The path is read now, while it still names the first, 100 by 100 recording, and the
        // query below looks that path up.
        var path = Ui.Field<string>(service, "_recordingPath");
        // One second of recording gives the file frames to keep, so its length can be checked
        // below.
        Thread.Sleep(1000);

        // Stop, a new start and a dispose follow with no wait, so they all happen while the first
        // recording is still finishing.
        service.StopRecording();
        service.StartRecording(new Rectangle(0, 0, 50, 50), Screen.PrimaryScreen);
        service.Dispose();

        Assert.True(finished.Wait(TimeSpan.FromSeconds(20)));
        Assert.False(service.IsRecording);
        using var command = Ui.Field<SqliteConnection>(database, "_connection").CreateCommand();
        command.CommandText = "SELECT width FROM captures WHERE path = $path";
        command.Parameters.AddWithValue("$path", path);
        // SQLite hands INTEGER columns back as long, hence 100L, and 100 is the first region's
        // width rather than the 50 of the second start.
        Assert.Equal(100L, command.ExecuteScalar());
        Assert.True(new FileInfo(path).Length > 0);
    }
}
