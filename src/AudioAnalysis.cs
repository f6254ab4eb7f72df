/*
 * Decodes a media file's audio into a loudness envelope of 40 bars per second, one bar per 25 ms,
 * scaled to 0–1000. Create streams samples through NAudio, averages absolute amplitude over each
 * bar's interleaved samples, then scales against the level that the loudest 1% of bars reach.
 * SaveCache and LoadCache store the result in a versioned binary file that is accepted only while
 * the source path, size and last-write time still match, letting callers skip decoding.
 */
using NAudio.Wave;

namespace PhraseLooper;

public sealed class AudioAnalysis
{
    /// <summary>
    /// Must agree with StepSeconds: 1/40 s is 0.025 s per bar.
    /// </summary>
    private const int BarsPerSecond = 40;

    public int[] Bars { get; }
    public WaveFormat WaveFormat { get; }
    public TimeSpan Duration { get; }
    public const double StepSeconds = 0.025;

    private AudioAnalysis(int[] bars, WaveFormat waveFormat, TimeSpan duration)
    {
        Bars = bars;
        WaveFormat = waveFormat;
        Duration = duration;
    }

    public static AudioAnalysis Create(string path, IProgress<double>? progress = null)
    {
        using var reader = new MediaFoundationReader(path);

        WaveFormat waveFormat = reader.WaveFormat;
        ISampleProvider provider = reader.ToSampleProvider();
        double totalSeconds = reader.TotalTime.TotalSeconds;

        // The bar count is fixed from the reported duration, for example 62.3 s gives 2492 bars,
        // and samples past the last bar are not read; there is at least one bar.
        int estimatedBars = Math.Max(1, (int)(totalSeconds * BarsPerSecond));
        int[] bars = new int[estimatedBars];

        // Counts interleaved samples, so channels multiply: 44100 Hz stereo gives 44100/40*2 =
        // 2205 samples per bar.
        double samplesPerBar = waveFormat.SampleRate / (double)BarsPerSecond * waveFormat.Channels;
        long processed = 0;
        int writeIndex = 0;
        // This is the index of the bar's last sample, recomputed from the bar number so fractional
        // sizes do not drift; bar 0 ends at sample 2204.
        long nextBoundary = (long)((writeIndex + 1) * samplesPerBar - 1);
        long countInBar = 0;
        double sumAbsInBar = 0.0;

        float[] buffer = new float[1024 * 8];
        int read;

        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                countInBar++;
                sumAbsInBar += Math.Abs(buffer[i]);

                // processed is the zero-based index of the current sample and grows after this
                // check, so the boundary sample belongs to the bar it closes.
                if (processed >= nextBoundary)
                {
                    if (writeIndex < bars.Length)
                    {
                        // The mean absolute float sample is scaled toward the 0–32767 range that
                        // the normalization histogram counts.
                        bars[writeIndex] = countInBar > 0
                            ? (int)(sumAbsInBar / countInBar * short.MaxValue)
                            : 0;
                    }

                    writeIndex++;
                    // Once the array is full the inner loop stops, and the outer loop checks the
                    // same condition to stop reading.
                    if (writeIndex >= bars.Length)
                        break;

                    nextBoundary = (long)((writeIndex + 1) * samplesPerBar - 1);
                    countInBar = 0;
                    sumAbsInBar = 0.0;

                    if (progress is not null)
                        progress.Report(writeIndex / (double)bars.Length);
                }

                processed++;
            }

            if (writeIndex >= bars.Length)
                break;
        }

        // Stores the trailing partial bar when the stream ends before its boundary; it is averaged
        // over fewer samples.
        if (writeIndex < bars.Length && countInBar > 0)
        {
            bars[writeIndex] = (int)(sumAbsInBar / countInBar * short.MaxValue);
        }

        NormalizeBars(bars);

        return new AudioAnalysis(bars, waveFormat, reader.TotalTime);
    }

    /// <summary>
    /// The layout is version, source path, size, last-write ticks, duration, sample rate, channels,
    /// bar count, then each bar as Int32; LoadCache reads the fields in this order.
    /// </summary>
    public void SaveCache(string cachePath, string sourcePath)
    {
        using var fs = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs);

        var fi = new FileInfo(sourcePath);
        bw.Write(1);                // cache version
        bw.Write(sourcePath);
        bw.Write(fi.Length);
        bw.Write(fi.LastWriteTimeUtc.Ticks);
        bw.Write(Duration.TotalSeconds);
        bw.Write(WaveFormat.SampleRate);
        bw.Write(WaveFormat.Channels);
        bw.Write(Bars.Length);

        foreach (int bar in Bars)
            bw.Write(bar);
    }

    /// <summary>
    /// Returns null for a missing file, an unknown version, a differing path (case-insensitive),
    /// size or write time, or any read error, including a truncated cache or a missing source.
    /// </summary>
    public static AudioAnalysis? LoadCache(string cachePath, string sourcePath)
    {
        if (!File.Exists(cachePath))
            return null;

        try
        {
            using var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);

            int version = br.ReadInt32();
            if (version != 1)
                return null;

            string cachedPath = br.ReadString();
            long cachedLength = br.ReadInt64();
            long cachedTicks = br.ReadInt64();
            double durationSeconds = br.ReadDouble();
            int sampleRate = br.ReadInt32();
            int channels = br.ReadInt32();
            int count = br.ReadInt32();

            var fi = new FileInfo(sourcePath);
            if (!string.Equals(cachedPath, sourcePath, StringComparison.OrdinalIgnoreCase) ||
                fi.Length != cachedLength ||
                fi.LastWriteTimeUtc.Ticks != cachedTicks)
            {
                return null;
            }

            int[] bars = new int[count];
            for (int i = 0; i < count; i++)
                bars[i] = br.ReadInt32();

            // Only rate and channels are stored, so the format is rebuilt as IEEE float whatever
            // encoding Create recorded.
            WaveFormat wf = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
            return new AudioAnalysis(bars, wf, TimeSpan.FromSeconds(durationSeconds));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans a histogram from the top for the highest level that at least 1% of bars reach, clips
    /// bars at or above it to 1000 and scales the rest linearly. For example, with 2000 bars the
    /// limit is 20; if the 20th loudest is 8000, a bar of 4000 becomes 500.
    /// </summary>
    private static void NormalizeBars(int[] bars)
    {
        int[] histogram = new int[32768];
        foreach (int bar in bars)
        {
            // Values outside 0–32767 are not counted.
            if (bar >= 0 && bar < histogram.Length)
                histogram[bar]++;
        }

        // With fewer than 100 bars the limit is 0, so the scan stops at once and 32767 becomes the
        // reference.
        int outlierLimit = (int)(bars.Length * 0.01);
        int sum = 0;
        int index;

        for (index = histogram.Length - 1; index >= 1; index--)
        {
            sum += histogram[index];
            if (sum >= outlierLimit)
                break;
        }

        // A scan that ends without breaking leaves index at 0; forcing 1 avoids division by zero,
        // for example on silent audio.
        if (index <= 0)
            index = 1;

        for (int i = 0; i < bars.Length; i++)
        {
            bars[i] = bars[i] >= index
                ? 1000
                : (int)((double)bars[i] / index * 1000.0);
        }
    }
}
