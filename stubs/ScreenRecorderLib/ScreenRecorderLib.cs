// Stand-in for ScreenRecorderLib, the Windows-only recording library that no package registry
// here serves. It has only the members MacKeyBridge calls, and records for real by handing on to
// ffmpeg's x11grab on $DISPLAY.
using System.Diagnostics;
using System.Windows.Forms;

namespace ScreenRecorderLib;

/// <summary>
/// This stub has only Video, whereas ScreenRecorderLib's RecorderMode also offers Slideshow and
/// Screenshot.
/// </summary>
public enum RecorderMode { Video }

public sealed class ScreenRect(int left, int top, int width, int height)
{
    public int Left { get; } = left;
    public int Top { get; } = top;
    public int Width { get; } = width;
    public int Height { get; } = height;
}

public sealed class ScreenSize(int width, int height)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
}

public sealed class DisplayRecordingSource(string deviceName)
{
    public string DeviceName { get; } = deviceName;
}

public sealed class SourceOptions
{
    public List<DisplayRecordingSource> RecordingSources { get; set; } = [];
}

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public ScreenRect? SourceRect { get; set; }
    public ScreenSize? OutputFrameSize { get; set; }
}

public sealed class VideoEncoderOptions
{
    public int Framerate { get; set; } = 30;
    public int Bitrate { get; set; } = 8_000_000;
    public bool IsFixedFramerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
    public bool IsMouseClicksDetected { get; set; }
}

public sealed class RecorderOptions
{
    public SourceOptions SourceOptions { get; set; } = new();
    public OutputOptions OutputOptions { get; set; } = new();
    public VideoEncoderOptions VideoEncoderOptions { get; set; } = new();
    public AudioOptions AudioOptions { get; set; } = new();
    public MouseOptions MouseOptions { get; set; } = new();
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class Recorder : IDisposable
{
    private readonly RecorderOptions _options;
    private Process? _process;

    private Recorder(RecorderOptions options) => _options = options;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// <summary>
    /// Only the source, output size, frame rate, bitrate and mouse pointer reach ffmpeg here.
    /// Audio, hardware encoding, fixed frame rate and click detection are ignored, whereas
    /// ScreenRecorderLib applies them.
    /// </summary>
    public void Record(string filePath)
    {
        var deviceName = _options.SourceOptions.RecordingSources.FirstOrDefault()?.DeviceName;
        var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == deviceName) ?? Screen.PrimaryScreen;
        var output = _options.OutputOptions;
        var source = output.SourceRect ?? new ScreenRect(0, 0, screen.Bounds.Width, screen.Bounds.Height);
        var size = output.OutputFrameSize ?? new ScreenSize(source.Width, source.Height);
        var video = _options.VideoEncoderOptions;
        var arguments =
            $"-y -nostats -loglevel error -f x11grab -draw_mouse {(_options.MouseOptions.IsMousePointerEnabled ? 1 : 0)} " +
            $"-framerate {video.Framerate} -video_size {source.Width}x{source.Height} " +
            $"-i {Environment.GetEnvironmentVariable("DISPLAY")}+{screen.Bounds.X + source.Left},{screen.Bounds.Y + source.Top} " +
            $"-c:v libx264 -pix_fmt yuv420p -b:v {video.Bitrate} -s {size.Width}x{size.Height} \"{filePath}\"";
        try
        {
            _process = Process.Start(new ProcessStartInfo("ffmpeg", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            });
        }
        catch (Exception e)
        {
            OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(e.Message));
            return;
        }

        // A foreground thread, so a program that closes during a recording still waits for the file.
        new Thread(() => WaitForEnd(_process!, filePath)).Start();
    }

    private void WaitForEnd(Process process, string filePath)
    {
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode == 0)
        {
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(filePath));
        }
        else
        {
            OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(
                error.Trim() is { Length: > 0 } message ? message : $"ffmpeg exited with code {process.ExitCode}"));
        }
    }

    /// <summary>
    /// Asks ffmpeg to finish the file; the complete or failed event follows when it has.
    /// </summary>
    public void Stop()
    {
        if (_process is { HasExited: false })
        {
            _process.StandardInput.Write('q');
            _process.StandardInput.Flush();
        }
    }

    public void Dispose() => _process?.Dispose();
}
