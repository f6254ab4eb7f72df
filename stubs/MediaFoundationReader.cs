/*
 * Stand-in for NAudio's MediaFoundationReader, which decodes through Windows Media Foundation and
 * so cannot run on these machines. It decodes the file's audio with ffmpeg (on PATH) into a
 * temporary 16-bit PCM WAV file, hands every read on to NAudio.Core's WaveFileReader over it, and
 * removes the file on Dispose. Only the members that AudioAnalysis calls are here. A file that
 * ffmpeg cannot decode, or that has no audio track, throws InvalidDataException with ffmpeg's words.
 */
using System.Diagnostics;

namespace NAudio.Wave;

public sealed class MediaFoundationReader : WaveStream
{
    private readonly string _tempPath;
    private readonly WaveFileReader _reader;

    public MediaFoundationReader(string path)
    {
        _tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        var psi = new ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // For example: ffmpeg -nostdin -v error -y -i "clip.mp4" -vn -acodec pcm_s16le -f wav "tmp.wav"
        psi.Arguments = $"-nostdin -v error -y -i \"{path}\" -vn -acodec pcm_s16le -f wav \"{_tempPath}\"";
        using (var ffmpeg = Process.Start(psi)!)
        {
            string errors = ffmpeg.StandardError.ReadToEnd();
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0 || !File.Exists(_tempPath))
            {
                File.Delete(_tempPath);
                throw new InvalidDataException("Cannot decode audio from " + Path.GetFileName(path) + ": " + errors.Trim());
            }
        }
        _reader = new WaveFileReader(_tempPath);
    }

    public override WaveFormat WaveFormat => _reader.WaveFormat;
    public override long Length => _reader.Length;

    public override long Position
    {
        get => _reader.Position;
        set => _reader.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _reader.Dispose();
            File.Delete(_tempPath);
        }
        base.Dispose(disposing);
    }
}
