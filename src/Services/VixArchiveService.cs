/*
 * Saves and loads a case archive: a ZIP holding a text report, two PNG images and two JSON
 * documents, with a raw PNG preview written ahead of the ZIP when the file extension is .vix. Save
 * checks the PNG headers, writes everything to a uniquely named temporary file beside the
 * destination, and reloads it through VerifyArchive before moving it over the destination. Load
 * requires the parameters, original and screen entries, also accepts their names without the
 * numeric prefix, checks the schema string, and compares the original image size with the saved
 * pixel dimensions. TryExtractEmbeddedPreview walks PNG chunks from offset zero to find the
 * preview's length without reading the ZIP. Size caps bound the memory used when reading.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelveNex.Models;

namespace PelveNex.Services;

/// <summary>
/// Reads and writes SolveMex's <c>.vix</c> case-report archive.  The format is
/// deliberately conventional: a Deflate ZIP container with PNG image entries
/// and machine-readable JSON metadata.
/// </summary>
public static class VixArchiveService
{
    /// <summary>
    /// Entry names that Save writes, in this order. Load falls back to the unprefixed names, such
    /// as "Parameters.json", when a prefixed entry is absent.
    /// </summary>
    public const string ReportEntryName = "00_Report.txt";
    public const string ScreenEntryName = "01_Screen.png";
    public const string OriginalEntryName = "02_Original.png";
    public const string ParametersEntryName = "03_Parameters.json";
    public const string SystemEntryName = "04_System.json";

    /// <summary>
    /// Caps on a JSON entry (16 MiB), each decompressed image (256 MiB) and the preview (32 MiB).
    /// The preview cap also bounds the chunk walk in ReadPngPrefixLength.
    /// </summary>
    private const int MaximumJsonBytes = 16 * 1024 * 1024;
    private const int MaximumImageBytes = 256 * 1024 * 1024;
    private const int MaximumEmbeddedPreviewBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Shared by reads and writes: indented output, property names matched without regard to case,
    /// null properties omitted when writing, and nesting up to 128 levels.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 128
    };

    public static void Save(
        string fileName,
        byte[] originalPng,
        byte[] screenPng,
        VixCaseState state,
        VixSystemInfo system,
        byte[]? embeddedPreviewPng = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(originalPng);
        ArgumentNullException.ThrowIfNull(screenPng);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(system);

        // The comparison ignores case, so "CASE.VIX" also gets the preview prefix; any other
        // extension produces a plain ZIP with no preview.
        bool nativeFile = string.Equals(Path.GetExtension(fileName), ".vix", StringComparison.OrdinalIgnoreCase);
        if (nativeFile)
        {
            // A native .vix file starts with a PNG preview ahead of the ZIP
            // entries; the original image serves as that preview by default.
            embeddedPreviewPng ??= originalPng;
            if (embeddedPreviewPng.Length > MaximumEmbeddedPreviewBytes)
                throw new InvalidDataException("The VIX embedded preview is too large.");
            // The result is discarded; the call only rejects a preview that lacks a PNG signature,
            // an IHDR chunk or positive dimensions.
            ReadPngDimensions(embeddedPreviewPng, "embedded preview");
        }

        (int originalWidth, int originalHeight) = ReadPngDimensions(originalPng, OriginalEntryName);
        (int screenWidth, int screenHeight) = ReadPngDimensions(screenPng, ScreenEntryName);
        // The check is skipped when either saved dimension is zero or negative. For example, a
        // state holding 0 x 0 accepts an original of any size.
        if (state.OriginalPixelWidth > 0 && state.OriginalPixelHeight > 0 &&
            (originalWidth != state.OriginalPixelWidth || originalHeight != state.OriginalPixelHeight))
        {
            throw new InvalidDataException("The VIX original image size does not match its parameters.");
        }

        string destination = Path.GetFullPath(fileName);
        string? directory = Path.GetDirectoryName(destination);
        // Throws when the full path has no parent folder, as with a root path.
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("The VIX destination folder is unavailable.");
        Directory.CreateDirectory(directory);

        // The leading dot and a GUID keep concurrent saves from colliding. Keeping the file in the
        // destination folder means File.Move renames it within one volume.
        string temporaryName = Path.Combine(
            directory,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew throws if the name already exists instead of overwriting it.
            using (var stream = new FileStream(temporaryName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // embeddedPreviewPng was assigned above whenever nativeFile is true, so it is not
                // null here.
                if (nativeFile)
                    stream.Write(embeddedPreviewPng!);

                // leaveOpen lets the archive be disposed first, which finishes the ZIP, before the
                // outer using closes the FileStream. Both are closed before VerifyArchive reopens
                // the file.
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
                WriteText(archive, ReportEntryName, BuildReport(
                    state, originalWidth, originalHeight, screenWidth, screenHeight));
                WriteBytes(archive, ScreenEntryName, screenPng);
                WriteBytes(archive, OriginalEntryName, originalPng);
                WriteJson(archive, ParametersEntryName, state);
                WriteJson(archive, SystemEntryName, system);
            }

            // An existing destination is replaced only by an archive that reads back. Any
            // exception skips the move, and the finally block removes the temporary file.
            VerifyArchive(temporaryName);
            File.Move(temporaryName, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this deletes only
            // after a failure.
            if (File.Exists(temporaryName))
                File.Delete(temporaryName);
        }
    }

    /// <summary>
    /// Copies the PNG byte stream at offset zero.  This function intentionally
    /// does not open the ZIP tail.
    /// </summary>
    public static bool TryExtractEmbeddedPreview(
        string fileName,
        string outputPngFileName)
    {
        // Returns false without creating the output when the file does not start with a complete
        // PNG within the preview cap. An existing output file is truncated and overwritten.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPngFileName);

        using var input = File.OpenRead(fileName);
        long length = ReadPngPrefixLength(input);
        if (length <= 0 || length > MaximumEmbeddedPreviewBytes)
            return false;

        // Only the PNG prefix is copied; the ZIP records after it are not read.
        input.Position = 0;
        using var output = File.Open(outputPngFileName, FileMode.Create, FileAccess.Write, FileShare.None);
        CopyExactly(input, output, length);
        return true;
    }

    public static LoadedVix Load(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        using var stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        // The parameters are read first, so a wrong schema is rejected before any image bytes are
        // loaded.
        var state = ReadJson<VixCaseState>(
            RequireEntry(archive, ParametersEntryName, "Parameters.json"));
        if (!string.Equals(state.Schema, "com.solvemex.umviewer.vix", StringComparison.Ordinal))
            throw new InvalidDataException($"Unsupported VIX schema: {state.Schema}");

        var systemEntry = FindEntry(archive, SystemEntryName, "System.json");
        // A missing system entry is tolerated and replaced with a default VixSystemInfo.
        var system = systemEntry is null ? new VixSystemInfo() : ReadJson<VixSystemInfo>(systemEntry);
        byte[] original = ReadBytes(RequireEntry(archive, OriginalEntryName, "Original.png"), MaximumImageBytes);
        byte[] screen = ReadBytes(RequireEntry(archive, ScreenEntryName, "Screen.png"), MaximumImageBytes);

        (int originalWidth, int originalHeight) = ReadPngDimensions(original, OriginalEntryName);
        (int screenWidth, int screenHeight) = ReadPngDimensions(screen, ScreenEntryName);
        if (state.OriginalPixelWidth > 0 && state.OriginalPixelHeight > 0 &&
            (originalWidth != state.OriginalPixelWidth || originalHeight != state.OriginalPixelHeight))
        {
            throw new InvalidDataException("The VIX original image size does not match its saved parameters.");
        }

        return new LoadedVix(
            state,
            system,
            original,
            screen,
            originalWidth,
            originalHeight,
            screenWidth,
            screenHeight);
    }

    /// <summary>
    /// Checks that all five prefixed entries exist and have a positive uncompressed length. It then
    /// runs a full Load, which repeats the schema, PNG and dimension checks; any failure throws
    /// back into Save.
    /// </summary>
    private static void VerifyArchive(string fileName)
    {
        using (var stream = File.OpenRead(fileName))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            string[] required = [ReportEntryName, ScreenEntryName, OriginalEntryName, ParametersEntryName, SystemEntryName];
            foreach (string name in required)
            {
                var entry = RequireEntry(archive, name);
                if (entry.Length <= 0)
                    throw new InvalidDataException($"The VIX entry {name} is empty.");
            }
        }

        var reopened = Load(fileName);
        if (reopened.OriginalPng.Length == 0 || reopened.ScreenPng.Length == 0)
            throw new InvalidDataException("The saved VIX image entries could not be verified.");
    }

    /// <summary>
    /// When several candidate names are given, the error message names only the first.
    /// </summary>
    private static ZipArchiveEntry RequireEntry(ZipArchive archive, params string[] entryNames) =>
        FindEntry(archive, entryNames) ??
        throw new InvalidDataException($"The selected VIX does not contain {entryNames[0]}.");

    /// <summary>
    /// Tries the names in the order given and returns the first entry found, or null when none
    /// exist.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, params string[] entryNames)
    {
        foreach (string name in entryNames)
            if (archive.GetEntry(name) is { } entry)
                return entry;
        return null;
    }

    private static void WriteText(ZipArchive archive, string entryName, string text)
    {
        var entry = archive.CreateEntry(
            entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        // Writes UTF-8 text without a byte-order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }

    private static void WriteBytes(ZipArchive archive, string entryName, byte[] value)
    {
        // An empty image is rejected before its entry is created, so no zero-length entry is
        // written.
        if (value.Length == 0)
            throw new InvalidDataException($"The VIX entry {entryName} is empty.");

        var entry = archive.CreateEntry(
            entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(value);
    }

    private static void WriteJson<T>(ZipArchive archive, string entryName, T value)
    {
        var entry = archive.CreateEntry(
            entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        JsonSerializer.Serialize(stream, value, JsonOptions);
    }

    private static T ReadJson<T>(ZipArchiveEntry entry)
    {
        // Length is the uncompressed size declared in the ZIP, checked before any data is
        // inflated.
        if (entry.Length <= 0 || entry.Length > MaximumJsonBytes)
            throw new InvalidDataException($"The VIX entry {entry.FullName} has an invalid size.");

        using var stream = entry.Open();
        var value = JsonSerializer.Deserialize<T>(stream, JsonOptions);
        // A JSON null literal deserializes to null and is rejected here as well.
        return value ?? throw new InvalidDataException($"The VIX entry {entry.FullName} is not valid JSON.");
    }

    private static byte[] ReadBytes(ZipArchiveEntry entry, int maximumBytes)
    {
        if (entry.Length <= 0 || entry.Length > maximumBytes)
            throw new InvalidDataException($"The VIX entry {entry.FullName} has an invalid size.");

        using var stream = entry.Open();
        // The declared length only sets the initial capacity; Math.Min keeps the cast within int
        // range.
        using var memory = new MemoryStream(checked((int)Math.Min(entry.Length, int.MaxValue)));
        stream.CopyTo(memory);
        // Checks the bytes actually copied against the cap again, not only the declared Length.
        if (memory.Length > maximumBytes)
            throw new InvalidDataException($"The expanded VIX entry {entry.FullName} is too large.");
        return memory.ToArray();
    }

    /// <summary>
    /// Reads the fixed PNG header: the 8-byte PNG signature, then a 4-byte chunk length, "IHDR" at
    /// bytes 12–15, and the width and height as big-endian values at bytes 16–19 and 20–23. This is
    /// why at least 24 bytes are required.
    /// </summary>
    private static (int Width, int Height) ReadPngDimensions(byte[] png, string entryName)
    {
        ReadOnlySpan<byte> bytes = png;
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (bytes.Length < 24 ||
            !bytes[..8].SequenceEqual(signature) ||
            !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            throw new InvalidDataException($"The VIX entry {entryName} is not a valid PNG image.");
        }

        int width = ReadBigEndianInt32(bytes.Slice(16, 4));
        int height = ReadBigEndianInt32(bytes.Slice(20, 4));
        // A value with its high bit set reads as negative, so it is rejected together with zero.
        if (width <= 0 || height <= 0)
            throw new InvalidDataException($"The VIX entry {entryName} has invalid dimensions.");
        return (width, height);
    }

    /// <summary>
    /// Builds the value most-significant byte first. For example, bytes 00 00 01 00 give 256.
    /// </summary>
    private static int ReadBigEndianInt32(ReadOnlySpan<byte> bytes) =>
        (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];

    /// <summary>
    /// Returns the total byte length from the signature through the IEND chunk, or 0 when the
    /// stream is not a complete PNG within the cap. Each chunk takes 12 + length bytes: a 4-byte
    /// length, a 4-byte type, the data and a 4-byte CRC. For example, 8 for the signature plus 25
    /// for a 13-byte IHDR gives 33, and a final empty IEND adds 12.
    /// </summary>
    private static long ReadPngPrefixLength(Stream stream)
    {
        Span<byte> signature = stackalloc byte[8];
        if (stream.Read(signature) != signature.Length ||
            !signature.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return 0;
        }

        long offset = 8;
        Span<byte> header = stackalloc byte[8];
        while (offset <= MaximumEmbeddedPreviewBytes)
        {
            if (stream.Read(header) != header.Length)
                return 0;
            int length = ReadBigEndianInt32(header[..4]);
            // Rejects a chunk whose end would pass the preview cap, so the returned offset never
            // exceeds it.
            if (length < 0 ||
                length > MaximumEmbeddedPreviewBytes ||
                offset + 12 + length > MaximumEmbeddedPreviewBytes)
            {
                return 0;
            }

            bool end = header[4] == 'I' && header[5] == 'E' && header[6] == 'N' && header[7] == 'D';
            // The 8-byte header has already been read, so this skips the data plus its 4-byte CRC.
            // The stream must be seekable.
            stream.Seek(length + 4L, SeekOrigin.Current);
            offset += 12 + length;
            if (end)
            {
                // An IEND chunk that carries data is treated as malformed.
                if (length != 0)
                    return 0;
                return offset;
            }
        }
        return 0;
    }

    /// <summary>
    /// Copies exactly count bytes in 80 KiB blocks and throws if the source ends early.
    /// </summary>
    private static void CopyExactly(Stream source, Stream destination, long count)
    {
        byte[] buffer = new byte[81920];
        while (count > 0)
        {
            int read = source.Read(buffer, 0,
                (int)Math.Min((long)buffer.Length, count));
            if (read <= 0)
                throw new EndOfStreamException("The VIX embedded preview ended unexpectedly.");
            destination.Write(buffer, 0, read);
            count -= read;
        }
    }

    /// <summary>
    /// Builds the human-readable report entry; Load never reads it back. Missing hardware values
    /// appear as "--", and only the calibration value is formatted with the invariant culture.
    /// </summary>
    private static string BuildReport(
        VixCaseState state,
        int originalWidth,
        int originalHeight,
        int screenWidth,
        int screenHeight)
    {
        var hardware = state.HardwareAndCapture;
        string[] lines =
        [
            "SolveMex Vital Information Exchange",
            $"Schema: {state.Schema} v{state.SchemaVersion}",
            $"Saved: {state.SavedAt:yyyy-MM-dd HH:mm:ss.fff zzz}",
            $"Software: {state.Software}",
            $"Workspace: {state.Workspace}",
            $"Original: {originalWidth} x {originalHeight}",
            $"Screen: {screenWidth} x {screenHeight}",
            $"View: {state.ViewMode}  Threshold {state.BinaryThreshold}",
            $"Overlay: {state.OverlayMode}  Measurements: {state.Measurements.Count}",
            $"Calibration: {(state.MillimetresPerPixel is { } mm
                ? mm.ToString("0.########", CultureInfo.InvariantCulture) + " mm/px"
                : "not calibrated")}",
            $"Camera: {hardware.CameraBackend ?? "--"} / {hardware.CameraName ?? "--"} / {hardware.CameraMode ?? "--"}",
            $"Microscope: {hardware.MicroscopeModel ?? "--"} / {hardware.MicroscopeSerial ?? "--"}",
            $"Focus reference: {hardware.FocusPosition?.ToString() ?? "--"} (record only; never moved automatically by Linux VIX)",
            $"LED reference: {hardware.LedLevel?.ToString() ?? "--"}/{hardware.LedMaximum?.ToString() ?? "--"}",
            string.Empty,
            "Archive entries:",
            ReportEntryName,
            ScreenEntryName,
            OriginalEntryName,
            ParametersEntryName,
            SystemEntryName
        ];
        // Environment.NewLine makes the line endings follow the operating system that writes the
        // file.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The result of Load. The widths and heights come from the images' IHDR headers, not from the
    /// saved parameters.
    /// </summary>
    public sealed record LoadedVix(
        VixCaseState State,
        VixSystemInfo System,
        byte[] OriginalPng,
        byte[] ScreenPng,
        int OriginalWidth,
        int OriginalHeight,
        int ScreenWidth,
        int ScreenHeight);
}
