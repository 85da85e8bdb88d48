// Stand-in for the ManagedNativeWifi library, which the package registry here does not serve.
// It stands in for the Windows WiFi radio and does no radio work: it reports the networks listed
// in the plain text file named by the environment variable WIFI_NETWORKS, one network a line,
// the signal quality (0-100), one space, then the SSID (the rest of the line). No variable or no
// file means no networks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ManagedNativeWifi;

public record AvailableNetwork(string Ssid, int SignalQuality);

public static class NativeWifi
{
    /// <summary>
    /// The listed networks need no scan, so this completes at once.
    /// </summary>
    public static Task ScanNetworksAsync(TimeSpan timeout) => Task.CompletedTask;

    public static IEnumerable<AvailableNetwork> EnumerateAvailableNetworks()
    {
        string? path = Environment.GetEnvironmentVariable("WIFI_NETWORKS");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            yield break;

        foreach (string line in File.ReadLines(path))
        {
            if (line.Length == 0)
                continue;
            int space = line.IndexOf(' ');
            string quality = space < 0 ? line : line.Substring(0, space);
            string ssid = space < 0 ? "" : line.Substring(space + 1);
            yield return new AvailableNetwork(ssid, int.Parse(quality));
        }
    }
}
