/*
 * Builds a short three-tone chime once, as an in-memory 16-bit mono PCM WAV file, and plays it in
 * the background when a new barcode is announced. PlayNewBarcode runs on a thread-pool task and
 * wraps the shared byte array in a fresh read-only stream for each call, so overlapping plays
 * never share a stream position.
 */
using System.IO;
using System.Media;
using System.Threading.Tasks;

namespace DorleNix;

internal static class PosNotificationSound
{
    private static readonly byte[] Chime = CreateChime();

    internal static void PlayNewBarcode() => Task.Run(() =>
    {
        try
        {
            using var stream = new MemoryStream(Chime, false);
            using var player = new SoundPlayer(stream);
            // PlaySync blocks only the pool thread, so the using blocks dispose the stream and
            // player after the sound has finished.
            player.PlaySync();
        }
        catch
        {
            // Audible confirmation must never disrupt scanning.
        }
    });

    internal static byte[] CreateChime()
    {
        const int sampleRate = 22050;
        const double toneSeconds = 0.20;
        const double gapSeconds = 0.07;
        const int tonesInPattern = 3;
        // 18081 samples at 22050 Hz is about 0.82 s. Three 0.27 s periods end near sample 17860,
        // so the last samples are silence.
        int sampleCount = 18081;

        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        writer.Write("RIFF"u8);
        // The RIFF size is the 36 header bytes after this field plus 2 bytes per sample. The byte
        // rate below is sampleRate × block align 2.
        writer.Write(36 + sampleCount * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(sampleCount * 2);

        const double patternPeriodSeconds = toneSeconds + gapSeconds;
        for (int n = 0; n < sampleCount; n++)
        {
            double t = n / (double)sampleRate;
            // Example: n = 6000 gives t ≈ 0.272 s, toneIndex 1 (880 Hz) and an elapsed time of
            // about 0.002 s into that tone.
            int toneIndex = (int)(t / patternPeriodSeconds);
            double toneElapsedSeconds = t - (toneIndex * patternPeriodSeconds);

            double value = 0;
            if (toneIndex < tonesInPattern && toneElapsedSeconds < toneSeconds)
            {
                int frequency = toneIndex == 1 ? 880 : 660;
                // An 18 ms linear fade-in and a 55 ms fade-out taper each tone's edges. The
                // fundamental plus its 8% octave peaks at 28000, so the clamp on the write is only
                // a bound.
                double attack = System.Math.Min(1, toneElapsedSeconds / 0.018);
                double release = System.Math.Min(1, (toneSeconds - toneElapsedSeconds) / 0.055);
                value = 28000 * attack * release * (
                    0.92 * System.Math.Sin(2 * System.Math.PI * frequency * toneElapsedSeconds) +
                    0.08 * System.Math.Sin(4 * System.Math.PI * frequency * toneElapsedSeconds));
            }
            writer.Write((short)System.Math.Clamp(value, -30000, 30000));
        }
        return memory.ToArray();
    }
}
