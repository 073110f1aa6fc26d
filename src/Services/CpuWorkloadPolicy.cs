using System;
using System.Threading.Tasks;

namespace PelveNex.Services;

/// <summary>
/// Single source of truth for CPU usage by independent imaging, decoding, encoding and analysis stages.
///
/// Heavy work is decomposed into bounded independent chunks, but the caps are deliberately lower than
/// the detected logical-CPU count. This keeps the desktop responsive during live preview, recording,
/// static analysis, stitching and focus stacking.
/// Override with UMVIEWER_CPU_WORKERS=1..N when a deployment needs a different limit.
/// </summary>
public static class CpuWorkloadPolicy
{
    /// <summary>
    /// Environment.ProcessorCount is floored at 1 so every later clamp has a valid upper bound of
    /// at least 1.
    /// </summary>
    private static readonly int DetectedProcessorCount = Math.Max(1, Environment.ProcessorCount);
    /// <summary>
    /// Read once at type initialisation; changing UMVIEWER_CPU_WORKERS later in the process has no
    /// effect.
    /// </summary>
    private static readonly int WorkerCoreBudget = ReadWorkerCoreBudget();

    public static int ProcessorCount => DetectedProcessorCount;

    /// <summary>
    /// Per-frame methods stay on two workers even if the process is recording/stitching.
    /// This prevents a 30 FPS pipeline from consuming every logical CPU core.
    /// </summary>
    public static int LiveImageParallelism => Math.Min(2, WorkerCoreBudget);

    /// <summary>
    /// Static still-image and media-snapshot methods get bounded intra-image parallelism.
    /// The ceiling is the worker budget, which defaults to all logical CPUs minus one.
    /// </summary>
    public static int StaticImageParallelism => WorkerCoreBudget;

    /// <summary>
    /// Stitching and focus stacking are offline operations where bounded several-worker use
    /// is preferable to leaving the machine idle.
    /// </summary>
    public static int FusionParallelism => WorkerCoreBudget;

    /// <summary>
    /// Deep analysis is opportunistic and must never compete like an interactive operation.
    /// </summary>
    public static int BackgroundAnalysisParallelism => 1;

    public static int LiveDecoderThreads => 1;

    public static int PlaybackDecoderThreads => Math.Min(2, WorkerCoreBudget);

    public static int RecordingEncoderThreads => 1;

    /// <summary>
    /// Picks a worker count from the region size, not the frame size, so a small ROI inside a large
    /// frame stays single-threaded.
    /// </summary>
    public static int GetImageProcessingParallelism(
        ImageProcessingExecution execution,
        int width,
        int height)
    {
        // Widened to long before multiplying so large dimensions cannot overflow int; negative
        // sizes become zero and fall into the single-worker path.
        long pixels = Math.Max(0L, (long)width * height);
        // 320,000 pixels is roughly 640x500; for example a 600x500 ROI (300,000) runs on one
        // worker.
        if (pixels < 320_000)
        {
            // Small ROIs and thumbnails avoid scheduling overhead entirely.
            return 1;
        }

        // Playback and any unlisted mode share the live cap of two workers; only still images use
        // the full budget.
        return execution switch
        {
            ImageProcessingExecution.StaticImage => StaticImageParallelism,
            ImageProcessingExecution.MediaPlayback => LiveImageParallelism,
            _ => LiveImageParallelism
        };
    }

    /// <summary>Parallel options every image-processing or fusion loop must use.</summary>
    public static ParallelOptions CreateParallelOptions(int maxDegreeOfParallelism)
    {
        // The upper clamp uses the detected CPU count rather than the worker budget, so callers
        // passing more than the budget are not reduced to it here.
        return new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(maxDegreeOfParallelism, 1, DetectedProcessorCount)
        };
    }

    private static int ReadWorkerCoreBudget()
    {
        // On a single-CPU machine this stays 1 instead of dropping to 0.
        int automatic = Math.Max(1, DetectedProcessorCount - 1);
        string? configured = Environment.GetEnvironmentVariable("UMVIEWER_CPU_WORKERS");
        // A missing or non-numeric value falls back to the automatic budget; values above it are
        // clamped down, so the variable can lower the cap but never raise it past CPUs minus one.
        return int.TryParse(configured, out int requested)
            ? Math.Clamp(requested, 1, automatic)
            : automatic;
    }
}
