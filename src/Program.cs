/*
 * Starts a Windows Forms app that shows MainForm, and provides region capture: still screenshots
 * saved as PNG and screen-region videos saved as MP4 under the user's Documents folder, each
 * logged to a local SQLite history. CaptureService writes the files and calls CaptureDatabase.Add
 * after each save, or after the recorder reports that a video is complete. CaptureDatabase keeps
 * one connection open from construction to Dispose. A recording ends asynchronously:
 * StartRecording creates the recorder, StopRecording only asks it to stop, and the completion or
 * failure handler logs the result, disposes the recorder and raises an event.
 */
using System.Drawing.Imaging;
using MacKeyBridge;
using Microsoft.Data.Sqlite;
using ScreenRecorderLib;

// Initialize runs before Application.Run because the text rendering default can only be set before
// the first window is created.
ApplicationConfiguration.Initialize();
Application.Run(new MainForm());

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace MacKeyBridge
{
    /// <summary>
    /// Holds only type, path and time; the region columns stored by Add are not read back.
    /// </summary>
    internal sealed record CaptureRecord(string Type, string Path, DateTime CreatedAt);

    internal sealed class CaptureDatabase : IDisposable
    {
        /// <summary>
        /// Opened in the constructor and held until Dispose, so every Add and GetRecent reuses it.
        /// </summary>
        private readonly SqliteConnection _connection;

        public CaptureDatabase()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MacKeyBridge");
            // SQLite does not create missing folders, so the folder must exist before the
            // connection opens; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(folder);

            _connection = new SqliteConnection($"Data Source={Path.Combine(folder, "history.db")}");
            _connection.Open();

            using var command = _connection.CreateCommand();
            // IF NOT EXISTS lets later runs reopen the same history file without error or data
            // loss.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS captures (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    type TEXT NOT NULL,
    path TEXT NOT NULL,
    created_at TEXT NOT NULL,
    x INTEGER NOT NULL,
    y INTEGER NOT NULL,
    width INTEGER NOT NULL,
    height INTEGER NOT NULL
);
""";
            command.ExecuteNonQuery();
        }

        public void Add(string type, string path, Rectangle region)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
INSERT INTO captures(type, path, created_at, x, y, width, height)
VALUES($type, $path, $createdAt, $x, $y, $width, $height);
""";
            command.Parameters.AddWithValue("$type", type);
            command.Parameters.AddWithValue("$path", path);
            // The round-trip "O" format keeps the UTC marker, so GetRecent can parse the text back
            // to the same instant.
            command.Parameters.AddWithValue("$createdAt", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$x", region.X);
            command.Parameters.AddWithValue("$y", region.Y);
            command.Parameters.AddWithValue("$width", region.Width);
            command.Parameters.AddWithValue("$height", region.Height);
            command.ExecuteNonQuery();
        }

        public IReadOnlyList<CaptureRecord> GetRecent(int count)
        {
            var records = new List<CaptureRecord>();
            using var command = _connection.CreateCommand();
            // AUTOINCREMENT ids only grow, so descending id order lists the newest captures first;
            // a count of 0 returns an empty list, and in SQLite a negative LIMIT means no limit.
            command.CommandText = "SELECT type, path, created_at FROM captures ORDER BY id DESC LIMIT $count";
            command.Parameters.AddWithValue("$count", count);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // DateTime.Parse reads the trailing UTC marker and converts the value to local
                // time.
                records.Add(new CaptureRecord(
                    reader.GetString(0),
                    reader.GetString(1),
                    DateTime.Parse(reader.GetString(2))));
            }

            return records;
        }

        /// <summary>
        /// After this, Add and GetRecent can no longer use the connection.
        /// </summary>
        public void Dispose() => _connection.Dispose();
    }

    /// <summary>
    /// The database is passed in and is not disposed by this class; the caller owns it.
    /// </summary>
    internal sealed class CaptureService(CaptureDatabase database) : IDisposable
    {
        private readonly CaptureDatabase _database = database;
        private Recorder? _recorder;
        private Rectangle _recordingRegion;
        private string? _recordingPath;

        public static string RootFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "MacKeyBridge");

        public bool IsRecording { get; private set; }
        public event Action<string>? RecordingFinished;
        public event Action<string>? RecordingFailed;

        /// <summary>
        /// Region is in screen coordinates; the caller owns and must dispose the returned bitmap,
        /// which is disposed here only if the copy throws. A zero width or height makes the Bitmap
        /// constructor throw.
        /// </summary>
        public Bitmap CaptureScreenshot(Rectangle region)
        {
            var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
            try
            {
                using var graphics = Graphics.FromImage(bitmap);
                graphics.CopyFromScreen(region.Location, Point.Empty, region.Size, CopyPixelOperation.SourceCopy);
                return bitmap;
            }
            catch
            {
                bitmap.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The file is written before the row is added, so a failed save leaves no history entry.
        /// </summary>
        public string SaveScreenshot(Bitmap bitmap, Rectangle region)
        {
            var folder = Path.Combine(RootFolder, "Screenshots");
            Directory.CreateDirectory(folder);
            var path = UniquePath(folder, "Screenshot", ".png");
            bitmap.Save(path, ImageFormat.Png);
            _database.Add("screenshot", path, region);
            return path;
        }

        public void StartRecording(Rectangle region, Screen screen)
        {
            // A second start during a recording, or while the last one is still finishing, is
            // ignored, and the current file and region are kept.
            if (_recorder is not null) return;

            var folder = Path.Combine(RootFolder, "Recordings");
            Directory.CreateDirectory(folder);
            _recordingPath = UniquePath(folder, "Recording", ".mp4");
            // Width and height are rounded down to even values, at least 2; the history row also
            // stores this adjusted region.
            _recordingRegion = MakeEven(region);

            // ScreenRecorderLib uses coordinates relative to the captured display.
            Rectangle screenRelativeRegion = new(
                _recordingRegion.X - screen.Bounds.X,
                _recordingRegion.Y - screen.Bounds.Y,
                _recordingRegion.Width,
                _recordingRegion.Height);

            // The output frame size matches the source rectangle, so the video is not scaled; it
            // is encoded at a fixed 30 frames per second and 8 Mbit/s, without audio, with the
            // mouse pointer drawn.
            var options = new RecorderOptions
            {
                SourceOptions = new SourceOptions
                {
                    RecordingSources = [new DisplayRecordingSource(screen.DeviceName)]
                },
                OutputOptions = new OutputOptions
                {
                    RecorderMode = RecorderMode.Video,
                    SourceRect = new ScreenRect(
                        screenRelativeRegion.X,
                        screenRelativeRegion.Y,
                        screenRelativeRegion.Width,
                        screenRelativeRegion.Height),
                    OutputFrameSize = new ScreenSize(screenRelativeRegion.Width, screenRelativeRegion.Height)
                },
                VideoEncoderOptions = new VideoEncoderOptions
                {
                    Framerate = 30,
                    Bitrate = 8_000_000,
                    IsFixedFramerate = true,
                    IsHardwareEncodingEnabled = true
                },
                AudioOptions = new AudioOptions { IsAudioEnabled = false },
                MouseOptions = new MouseOptions
                {
                    IsMousePointerEnabled = true,
                    IsMouseClicksDetected = false
                }
            };

            _recorder = Recorder.CreateRecorder(options);
            // Handlers are attached before Record so that a completion or failure is not missed.
            _recorder.OnRecordingComplete += Recorder_OnRecordingComplete;
            _recorder.OnRecordingFailed += Recorder_OnRecordingFailed;
            IsRecording = true;
            _recorder.Record(_recordingPath);
        }

        public void StopRecording()
        {
            // _recorder stays set until a handler runs, so StartRecording keeps ignoring calls
            // while the stopped recording is still finishing.
            if (!IsRecording || _recorder is null) return;
            IsRecording = false;
            _recorder.Stop();
        }

        private void Recorder_OnRecordingComplete(object? sender, RecordingCompleteEventArgs e)
        {
            IsRecording = false;
            // Falls back to the requested path when the event gives no file path.
            var path = e.FilePath ?? _recordingPath!;
            _database.Add("video", path, _recordingRegion);
            // The recorder is released before RecordingFinished is raised, so a subscriber may
            // start a new recording right away.
            DisposeRecorder();
            RecordingFinished?.Invoke(path);
        }

        /// <summary>
        /// No history row is written for a failed recording; subscribers get the error text.
        /// </summary>
        private void Recorder_OnRecordingFailed(object? sender, RecordingFailedEventArgs e)
        {
            IsRecording = false;
            DisposeRecorder();
            RecordingFailed?.Invoke(e.Error);
        }

        private void DisposeRecorder()
        {
            // The field is cleared before Dispose, so _recorder never refers to a disposed
            // recorder.
            var recorder = _recorder;
            _recorder = null;
            recorder?.Dispose();
        }

        /// <summary>
        /// For example, 1001 by 601 becomes 1000 by 600, and a width of 1 becomes 2.
        /// </summary>
        private static Rectangle MakeEven(Rectangle region) =>
            new(region.X, region.Y, Math.Max(2, region.Width - (region.Width % 2)),
                Math.Max(2, region.Height - (region.Height % 2)));

        /// <summary>
        /// The stamp is local time to the second; a name already taken in that second gets _1, then
        /// _2 and so on, such as Recording_stamp_1.mp4.
        /// </summary>
        private static string UniquePath(string folder, string prefix, string extension)
        {
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var path = Path.Combine(folder, $"{prefix}_{stamp}{extension}");
            var suffix = 1;
            while (File.Exists(path)) path = Path.Combine(folder, $"{prefix}_{stamp}_{suffix++}{extension}");
            return path;
        }

        public void Dispose()
        {
            // While recording, or while a stopped recording is still finishing, this only requests
            // a stop and returns. The handler that runs when the recording ends disposes the
            // recorder, so it is not disposed here while it is still finishing.
            if (_recorder is not null)
            {
                StopRecording();
                return;
            }
            DisposeRecorder();
        }
    }
}
