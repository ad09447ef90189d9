// Stands in for NAudio.MediaFoundation (MediaFoundationApi, MediaFoundationEncoder): AAC encoding is
// handed to the system's ffmpeg, which takes the place of Windows' Media Foundation AAC encoder.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.MediaFoundation
{
    public static class MediaFoundationApi
    {
        /// <summary>
        /// Media Foundation is missing on some Windows editions; here its stand-in is ffmpeg, so
        /// starting up fails the same way when ffmpeg is not installed.
        /// </summary>
        public static void Startup()
        {
            if (!Ffmpeg.Available())
                throw new InvalidOperationException("Media Foundation is not available: ffmpeg was not found on PATH");
        }
    }

    internal static class Ffmpeg
    {
        public static bool Available() =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(folder => folder.Length > 0 && File.Exists(Path.Combine(folder, "ffmpeg")));

        public static void Run(params string[] arguments)
        {
            var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new InvalidOperationException("ffmpeg did not start");
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"ffmpeg exited with {process.ExitCode}: {errors.Trim()}");
        }
    }
}

namespace NAudio.Wave
{
    public static class MediaFoundationEncoder
    {
        /// <summary>Encodes everything the provider gives to AAC in an MPEG-4 file.</summary>
        public static void EncodeToAac(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000)
        {
            var temporary = Path.Combine(Path.GetTempPath(), $"aac-{Guid.NewGuid():N}.wav");
            try
            {
                WaveFileWriter.CreateWaveFile(temporary, inputProvider);
                NAudio.MediaFoundation.Ffmpeg.Run("-y", "-loglevel", "error", "-i", temporary,
                    "-c:a", "aac", "-b:a", desiredBitRate.ToString(), "-f", "mp4", outputFile);
            }
            finally
            {
                File.Delete(temporary);
            }
        }
    }
}
