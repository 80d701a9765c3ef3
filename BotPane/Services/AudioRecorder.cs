using NAudio.Wave;

namespace BotPane.Services;

/// <summary>
/// Records a voice note from the default microphone into a WAV file (16 kHz, mono).
/// </summary>
public sealed class AudioRecorder
{
    readonly object _gate = new();
    WaveInEvent? _input;
    WaveFileWriter? _writer;
    string? _path;

    public bool IsRecording => _input is not null;

    public void Start(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, $"voice-{DateTime.Now:yyyyMMdd-HHmmss}.wav");
        var input = new WaveInEvent { WaveFormat = new WaveFormat(16000, 1) };
        _writer = new WaveFileWriter(_path, input.WaveFormat);
        input.DataAvailable += (_, args) =>
        {
            lock (_gate)
            {
                _writer?.Write(args.Buffer, 0, args.BytesRecorded);
            }
        };
        try
        {
            input.StartRecording();
        }
        catch (Exception)
        {
            input.Dispose();
            Close();
            throw;
        }

        _input = input;
    }

    /// <summary>
    /// Returns the WAV file's path, or null when nothing was recording.
    /// </summary>
    public string? Stop()
    {
        if (_input is not { } input)
        {
            return null;
        }

        input.StopRecording();
        input.Dispose();
        _input = null;
        Close();
        return _path;
    }

    void Close()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
