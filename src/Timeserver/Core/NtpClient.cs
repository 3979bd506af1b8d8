using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Timeserver.Core;

/// <summary>SNTP client (RFC 4330) that measures one request per call over UDP port 123.</summary>
public sealed class NtpClient
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Never throws for network faults: an unknown host, no reply within the timeout (name lookup
    /// included) or an invalid reply give a failed result. Only the caller's token cancelling
    /// throws OperationCanceledException.
    /// </summary>
    public async Task<NtpProbeResult> ProbeAsync(string host, TimeSpan timeout, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            var address = IPAddress.TryParse(host, out var literal)
                ? literal
                : (await WithDeadline(Dns.GetHostAddressesAsync(host), deadline.Token).ConfigureAwait(false)).FirstOrDefault();
            if (address is null) return new NtpProbeResult(host, false, "Host unbekannt");

            using var udp = new UdpClient(address.AddressFamily);
            udp.Connect(address, 123);
            // LI 0, version 4, mode 3 (client); the transmit timestamp comes back as the
            // originate timestamp and identifies the reply.
            var request = new byte[48];
            request[0] = 0x23;
            WriteTimestamp(request, 40, DateTime.UtcNow);
            // The continuations do not wait for the caller's (window's) thread, so the stopwatch
            // measures the network round trip only.
            var stopwatch = Stopwatch.StartNew();
            await udp.SendAsync(request, request.Length).ConfigureAwait(false);
            var reply = (await WithDeadline(udp.ReceiveAsync(), deadline.Token).ConfigureAwait(false)).Buffer;
            stopwatch.Stop();

            int mode = reply.Length >= 48 ? reply[0] & 0x7 : 0;
            int stratum = reply.Length >= 48 ? reply[1] : 0;
            // A reply must be a server reply (mode 4) to this request, synchronised (LI not 3),
            // from stratum 1 to 15 (0 is a kiss-of-death) and carry a transmit time.
            if (mode != 4 || reply[0] >> 6 == 3 || stratum is < 1 or > 15
                || !reply.Skip(24).Take(8).SequenceEqual(request.Skip(40).Take(8))
                || reply.Skip(40).Take(8).All(value => value == 0))
                return new NtpProbeResult(host, false, "Ungültige Antwort");

            // The round trip leaves out the time the server held the request (T3 - T2).
            var transmitted = ReadTimestamp(reply, 40);
            var held = (transmitted - ReadTimestamp(reply, 32)).TotalMilliseconds;
            var roundTrip = Math.Max(0, stopwatch.Elapsed.TotalMilliseconds - Math.Max(0, held));
            return new NtpProbeResult(host, true, "OK", roundTrip, transmitted, stratum);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new NtpProbeResult(host, false, "Zeitüberschreitung");
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException or ArgumentException)
        {
            return new NtpProbeResult(host, false, exception is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain } ? "Host unbekannt" : exception.Message);
        }
    }

    /// <summary>
    /// Waits for a task that takes no token; cancelling abandons it, and its later fault is
    /// observed so that it is not reported as unobserved.
    /// </summary>
    private static async Task<T> WithDeadline<T>(Task<T> task, CancellationToken token)
    {
        _ = task.ContinueWith(finished => finished.Exception, TaskContinuationOptions.OnlyOnFaulted);
        await Task.WhenAny(task, Task.Delay(Timeout.Infinite, token)).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return await task.ConfigureAwait(false);
    }

    private static void WriteTimestamp(byte[] buffer, int offset, DateTime utc)
    {
        var ticks = (utc - NtpEpoch).Ticks;
        var seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
        var fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * 0x1_0000_0000UL / TimeSpan.TicksPerSecond;
        var value = (seconds << 32) | fraction;
        for (var index = 7; index >= 0; index--, value >>= 8) buffer[offset + index] = (byte)value;
    }

    private static DateTime ReadTimestamp(byte[] buffer, int offset)
    {
        ulong value = 0;
        for (var index = 0; index < 8; index++) value = (value << 8) | buffer[offset + index];
        var seconds = value >> 32;
        // RFC 4330: with the top bit clear, the time lies in the era starting in 2036.
        if ((seconds & 0x8000_0000UL) == 0) seconds += 0x1_0000_0000UL;
        var fractionTicks = (long)((value & 0xFFFF_FFFFUL) * (ulong)TimeSpan.TicksPerSecond >> 32);
        return NtpEpoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + fractionTicks);
    }
}
