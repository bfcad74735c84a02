/*
 * Changes audio speed per recorded time segment by rewriting a WAV file. NeedsRetiming reports
 * whether any segment with positive duration has a speed other than 1. TryRetime loads all input
 * samples into memory, then for each segment in list order writes its frames, dropped or repeated
 * to match the speed. Segments are concatenated, so audio outside every segment is omitted and
 * overlapping segments repeat audio. Failures return false with a reason instead of throwing.
 */
using System.IO;
using NAudio.Wave;
using QuickPen.App.Domain;

namespace QuickPen.App.Infrastructure.Recording;

public sealed class WavSpeedRetimer
{
    private const float SpeedEqualityEpsilon = 0.001f;

    public bool NeedsRetiming(IReadOnlyList<RecordingSpeedSegment>? segments)
    {
        if (segments is null)
        {
            return false;
        }

        foreach (RecordingSpeedSegment segment in segments)
        {
            if (segment.RealDuration <= 0)
            {
                continue;
            }

            // Speeds within 0.001 of 1, such as 1.0005, count as normal speed.
            if (Math.Abs(segment.SpeedMultiplier - 1f) > SpeedEqualityEpsilon)
            {
                return true;
            }
        }

        return false;
    }

    public bool TryRetime(
        string inputWavPath,
        IReadOnlyList<RecordingSpeedSegment> segments,
        string outputWavPath,
        out string failureReason)
    {
        failureReason = string.Empty;

        try
        {
            using AudioFileReader reader = new(inputWavPath);
            WaveFormat sourceFormat = reader.WaveFormat;
            int channels = sourceFormat.Channels;
            int sampleRate = sourceFormat.SampleRate;
            if (channels <= 0 || sampleRate <= 0)
            {
                failureReason = "Unsupported audio format.";
                return false;
            }

            float[] sourceSamples = ReadAllSamples(reader);
            // Integer division drops a trailing partial frame.
            int sourceFrameCount = sourceSamples.Length / channels;
            if (sourceFrameCount <= 0)
            {
                failureReason = "Audio contains no samples.";
                return false;
            }

            string? outputDirectory = Path.GetDirectoryName(outputWavPath);
            Directory.CreateDirectory(outputDirectory ?? string.Empty);

            long writtenFrameCount = 0;
            float[] frameBuffer = new float[channels];

            using (WaveFileWriter writer = new(outputWavPath, sourceFormat))
            {
                foreach (RecordingSpeedSegment segment in segments)
                {
                    if (segment.RealDuration <= 0)
                    {
                        continue;
                    }

                    // Zero or negative speeds are treated as 1.
                    float speed = segment.SpeedMultiplier <= 0f ? 1f : segment.SpeedMultiplier;
                    // Seconds map to frames and are clamped to the file. For example, 1.0 to 2.0 s
                    // at 48000 Hz gives frames 48000 to 96000, a span of 48000.
                    long segmentStartFrame = (long)Math.Round(segment.RealStartTime * sampleRate);
                    long segmentEndFrame = (long)Math.Round(segment.RealEndTime * sampleRate);
                    segmentStartFrame = Math.Clamp(segmentStartFrame, 0, sourceFrameCount);
                    segmentEndFrame = Math.Clamp(segmentEndFrame, 0, sourceFrameCount);
                    long frameSpan = segmentEndFrame - segmentStartFrame;
                    if (frameSpan <= 0)
                    {
                        continue;
                    }

                    // The span is divided by the speed: at speed 2 that span gives 24000 output
                    // frames and at 0.5 it gives 96000, with at least one frame always written.
                    long outputFrames = (long)Math.Round(frameSpan / (double)speed);
                    if (outputFrames <= 0)
                    {
                        outputFrames = 1;
                    }

                    for (long outputFrameIndex = 0; outputFrameIndex < outputFrames; outputFrameIndex++)
                    {
                        // The source frame is picked by truncation: speed 2 reads offsets 0, 2, 4
                        // and speed 0.5 reads 0, 0, 1, 1. The guard keeps reads inside the
                        // segment.
                        long sourceOffset = (long)(outputFrameIndex * (double)speed);
                        if (sourceOffset >= frameSpan)
                        {
                            sourceOffset = frameSpan - 1;
                        }

                        long sourceFrame = segmentStartFrame + sourceOffset;
                        long sourceSampleOffset = sourceFrame * channels;
                        for (int channel = 0; channel < channels; channel++)
                        {
                            frameBuffer[channel] = sourceSamples[sourceSampleOffset + channel];
                        }

                        // Writes one interleaved frame in the reader's wave format.
                        writer.WriteSamples(frameBuffer, 0, channels);
                        writtenFrameCount++;
                    }
                }
            }

            // Success also requires the output file to exist and to be larger than 44 bytes.
            if (writtenFrameCount <= 0 || !File.Exists(outputWavPath))
            {
                failureReason = "No audio frames were produced.";
                return false;
            }

            long fileLength = new FileInfo(outputWavPath).Length;
            if (fileLength <= 44)
            {
                failureReason = "No audio frames were produced.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from reading, creating the directory or writing becomes false with its
            // message and is logged.
            failureReason = ex.Message;
            AppLogger.Error("WAV speed retime failed.", ex);
            return false;
        }
    }

    private static float[] ReadAllSamples(AudioFileReader reader)
    {
        // AudioFileReader provides float samples covering all frames in interleaved format.
        int initialCapacity = reader.Length > 0
            ? (int)Math.Min(int.MaxValue, reader.Length / sizeof(float))
            : 1024;
        // Capacity is estimated as the byte length divided by float size, capped at int.MaxValue
        // and at least 1024.
        List<float> samples = new(Math.Max(1024, initialCapacity));

        // Each read takes one second of interleaved samples, e.g. 96000 floats for 48000 Hz
        // stereo, until Read returns 0.
        int bufferSize = Math.Max(1, reader.WaveFormat.SampleRate * Math.Max(1, reader.WaveFormat.Channels));
        float[] buffer = new float[bufferSize];
        int read;
        while ((read = reader.Read(buffer.AsSpan())) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                samples.Add(buffer[i]);
            }
        }

        return samples.ToArray();
    }
}
