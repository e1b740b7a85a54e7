using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NAudio.Wave;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Imports meeting transcripts and records meetings (PulseAudio's parecord on Linux, NAudio on
/// Windows) into 16 kHz mono WAVs, transcribed with pocketsphinx into transcript segments.
/// </summary>
public class MeetingService
{
    private const string ModelDir = "/usr/share/pocketsphinx/model/en-us";
    private const string Recognizer = "pocketsphinx_continuous";

    private static readonly WaveFormat Format = new(16000, 16, 1);

    private readonly IxbenixDbContext _db;
    private readonly List<string> _recordings = new();
    private readonly List<Action> _stops = new();
    private DateTime _startedAt;

    public MeetingService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Stores each non-blank paragraph (split at blank lines) under the meeting named after the
    /// file; returns how many were stored.
    /// </summary>
    public async Task<int> ImportTranscriptAsync(string filePath)
    {
        var text = await File.ReadAllTextAsync(filePath);
        var count = AddSegments(Path.GetFileNameWithoutExtension(filePath), File.GetLastWriteTime(filePath), text);
        await _db.SaveChangesAsync();
        return count;
    }

    /// <summary>
    /// Checks that pocketsphinx and its en-us model are installed.
    /// </summary>
    public Task PrepareModelAsync()
    {
        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => File.Exists(Path.Combine(dir, Recognizer)) || File.Exists(Path.Combine(dir, Recognizer + ".exe")));
        if (!onPath || !File.Exists(Path.Combine(ModelDir, "en-us", "mdef")))
        {
            throw new InvalidOperationException(
                "The speech model was not found. Install pocketsphinx and its en-us model: apt-get install pocketsphinx pocketsphinx-en-us");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts recording the chosen microphone (and on Windows the chosen speakers) to WAVs under
    /// the data folder.
    /// </summary>
    public Task StartMeetingAsync(int micIndex, int speakerIndex)
    {
        _startedAt = DateTime.Now;
        var folder = Path.Combine(IxbenixDbContext.DataFolder, "recordings");
        Directory.CreateDirectory(folder);
        var baseName = Path.Combine(folder, $"meeting-{_startedAt:yyyyMMdd-HHmmss}");

        if (OperatingSystem.IsWindows())
        {
            // NAudio 3 renamed WaveInEvent to WaveIn (event-driven, no window needed).
            Record(new WaveIn { DeviceNumber = micIndex, WaveFormat = Format }, baseName + "-mic.wav");
            var speakers = AudioService.GetRenderDevices();
            if (speakerIndex < speakers.Count)
            {
#pragma warning disable CS0618 // still the plain system-wide loopback capture in NAudio 3
                Record(new WasapiLoopbackCapture(speakers[speakerIndex]) { WaveFormat = Format }, baseName + "-speakers.wav");
#pragma warning restore CS0618
            }
            return Task.CompletedTask;
        }

        var sources = AudioService.GetPulseSources();
        if (micIndex >= sources.Count)
        {
            throw new InvalidOperationException("No PulseAudio source to record from.");
        }
        var path = baseName + "-mic.wav";
        var parecord = Process.Start("parecord", new[]
        {
            $"--device={sources[micIndex]}", "--rate=16000", "--channels=1", "--format=s16le", "--file-format=wav", path
        });
        _recordings.Add(path);
        _stops.Add(() =>
        {
            kill(parecord.Id, 2); // SIGINT, so parecord finishes the WAV header
            parecord.WaitForExit();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops recording, transcribes each WAV and stores the text as one meeting's segments.
    /// </summary>
    public void StopMeeting()
    {
        _stops.ForEach(stop => stop());
        var text = string.Join("\n\n", _recordings.Select(Transcribe));
        AddSegments($"Meeting {_startedAt:yyyy-MM-dd HH:mm}", _startedAt, text);
        _db.SaveChanges();
    }

    private int AddSegments(string meetingName, DateTime meetingDate, string text)
    {
        var segments = Regex.Split(text, @"\r?\n\s*\r?\n")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Select(s => new TranscriptSegment { MeetingName = meetingName, MeetingDate = meetingDate, Text = s })
            .ToList();
        _db.TranscriptSegments.AddRange(segments);
        return segments.Count;
    }

    /// <summary>
    /// Runs pocketsphinx on a WAV; each recognised utterance becomes its own paragraph.
    /// </summary>
    private static string Transcribe(string wavPath)
    {
        var info = new ProcessStartInfo(Recognizer) { RedirectStandardOutput = true };
        foreach (var arg in new[]
        {
            "-infile", wavPath, "-hmm", Path.Combine(ModelDir, "en-us"), "-lm", Path.Combine(ModelDir, "en-us.lm.bin"),
            "-dict", Path.Combine(ModelDir, "cmudict-en-us.dict"), "-logfn", OperatingSystem.IsWindows() ? "NUL" : "/dev/null"
        })
        {
            info.ArgumentList.Add(arg);
        }
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return string.Join("\n\n", output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Writes a capture to a WAV until it is stopped.
    /// </summary>
    private void Record(IWaveIn capture, string path)
    {
        var writer = new WaveFileWriter(path, capture.WaveFormat);
        var stopped = new ManualResetEventSlim();
        capture.DataAvailable += (_, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
        capture.RecordingStopped += (_, _) =>
        {
            writer.Dispose();
            stopped.Set();
        };
        capture.StartRecording();
        _recordings.Add(path);
        _stops.Add(() =>
        {
            capture.StopRecording();
            stopped.Wait();
            capture.Dispose();
        });
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
