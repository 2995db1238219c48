using System.IO.Ports;
using System.Text;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// The dongle's own version answer, read through its command port
/// (protocol.md §3.3.1).
/// </summary>
/// <remarks>
/// Exists for one job: the identity and the firmware version the dongle
/// reports about itself.
/// </remarks>
public sealed class DongleVersionReply
{
    private DongleVersionReply(
        string? variant, string? version, string? serial, string? modelCode)
    {
        Variant = variant;
        Version = version;
        Serial = serial;
        ModelCode = modelCode;
    }

    /// <summary>The dongle's marketing version (<c>5.2.0</c>).</summary>
    /// <remarks>
    /// Absent on a dongle whose firmware predates the field.
    /// </remarks>
    public string? Version { get; }
    public string? Serial { get; }

    /// <summary>
    /// The model code the dongle currently holds. Absent on a dongle whose
    /// firmware predates the field, so a gap means that rather than "the default".
    /// </summary>
    public string? ModelCode { get; }

    /// <summary>The device's name (<c>dongle</c> today).</summary>
    public string? Variant { get; }

    /// <summary>
    /// Reads the one version line, or <c>null</c> when nothing answered.
    /// </summary>
    /// <remarks>
    /// Separate handle per call, closed on return. Bounded read for the reply
    /// only; the line carries no length field to read to.
    /// </remarks>
    public static DongleVersionReply? TryRead(
        string portName, TimeSpan? timeout = null)
    {
        var deadline = timeout ?? TimeSpan.FromSeconds(3);
        try
        {
            using var port = new SerialPort(portName, 115200)
            {
                Encoding = Encoding.ASCII,
                NewLine = "\n",
                ReadTimeout = (int)deadline.TotalMilliseconds,
                WriteTimeout = 5000,
                DtrEnable = true,
            };
            port.Open();
            // As in the log channel, the pause and the discard clear boot output before the
            // version verb is sent.
            Thread.Sleep(200);
            port.DiscardInBuffer();
            port.Write("version\n");

            var end = DateTime.UtcNow + deadline;
            while (DateTime.UtcNow < end)
            {
                string line;
                try { line = port.ReadLine(); }
                catch (TimeoutException) { return null; }
                line = line.Trim('\r', '\n', ' ');
                // The banner line prints at boot; the reply is the one OK line
                // after it, and only that one names the variant.
                if (line.StartsWith("OK ", StringComparison.Ordinal) && line.Contains("variant=", StringComparison.Ordinal))
                    return Parse(line[3..]);
            }
            return null;   // a banner but no version line: a dongle from before this verb
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the reply body (<c>variant=dongle version=… serial=… model=…</c>).
    /// </summary>
    /// <remarks>
    /// Key by key, so every combination of the four fields is legal on its own:
    /// a firmware that predates one answers without it, and the caller merges
    /// what it did not get.
    /// </remarks>
    public static DongleVersionReply Parse(string body)
    {
        string? variant = null, version = null, serial = null, modelCode = null;
        foreach (var token in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = token.IndexOf('=');
            // Tokens with no '=' or an empty key are skipped, so stray words in the body are
            // ignored.
            if (eq <= 0) continue;
            var key = token[..eq];
            var value = token[(eq + 1)..];
            // Skipping empty values leaves the field null, which the caller reads as not
            // programmed.
            if (value.Length == 0) continue;   // an empty serial is a dongle that was never programmed
            switch (key)
            {
                case "variant": variant = value; break;
                case "version": version = value; break;
                case "serial": serial = value; break;
                case "model": modelCode = value; break;
            }
        }
        return new DongleVersionReply(variant, version, serial, modelCode);
    }
}
