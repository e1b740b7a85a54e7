using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Lists the recording and playback devices as "&lt;index&gt;: &lt;name&gt;" labels: PulseAudio sources on
/// Linux, WaveIn devices and active render endpoints (NAudio) on Windows.
/// </summary>
public class AudioService
{
    public static List<string> GetAvailableMicrophones()
    {
        if (OperatingSystem.IsWindows()) return GetWaveInDevices();
        return GetPulseSources().Select((name, i) => $"{i}: {name}").ToList();
    }

    public static List<string> GetAvailableSpeakers()
    {
        if (!OperatingSystem.IsWindows()) return new List<string>();
        var devices = GetRenderDevices();
        var labels = new List<string>();
        for (var i = 0; i < devices.Count; i++) labels.Add($"{i}: {devices[i].FriendlyName}");
        return labels;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<string> GetWaveInDevices()
    {
        var labels = new List<string>();
        for (var i = 0; i < WaveIn.DeviceCount; i++) labels.Add($"{i}: {WaveIn.GetCapabilities(i).ProductName}");
        return labels;
    }

    /// <summary>
    /// The PulseAudio source names in `pactl list short sources` order; empty when PulseAudio is not
    /// there.
    /// </summary>
    internal static List<string> GetPulseSources()
    {
        try
        {
            var info = new ProcessStartInfo("pactl", "list short sources") { RedirectStandardOutput = true };
            using var process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t'))
                .Where(cols => cols.Length > 1)
                .Select(cols => cols[1])
                .ToList();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new List<string>();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static List<MMDevice> GetRenderDevices() =>
        new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
}
