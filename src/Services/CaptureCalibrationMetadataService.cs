using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace PelveNex.Services;

/// <summary>
/// Keeps the scale of a saved capture inside the PNG itself, as an iTXt chunk whose keyword is
/// the schema name and whose text is the metadata as JSON.
/// </summary>
public static class CaptureCalibrationMetadataService
{
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>Returns a copy of the PNG with the metadata chunk placed before IEND.</summary>
    public static byte[] Embed(byte[] png, CaptureCalibrationMetadata metadata)
    {
        var end = FindChunks(png).FirstOrDefault(chunk => chunk.Type == "IEND");
        if (end.Type is null)
            throw new InvalidDataException("The capture is not a complete PNG.");

        // iTXt: keyword, NUL, compression flag and method (none), empty language and translated
        // keyword, each NUL-terminated, then UTF-8 text.
        var body = new List<byte>(Encoding.Latin1.GetBytes(CaptureCalibrationMetadata.SchemaName));
        body.AddRange(new byte[] { 0, 0, 0, 0, 0 });
        body.AddRange(JsonSerializer.SerializeToUtf8Bytes(metadata));

        var chunk = new byte[body.Count + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, body.Count);
        Encoding.ASCII.GetBytes("iTXt", 0, 4, chunk, 4);
        body.CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + body.Count), Crc(chunk.AsSpan(4, body.Count + 4)));

        var result = new byte[png.Length + chunk.Length];
        png.AsSpan(0, end.Offset).CopyTo(result);
        chunk.CopyTo(result, end.Offset);
        png.AsSpan(end.Offset).CopyTo(result.AsSpan(end.Offset + chunk.Length));
        return result;
    }

    /// <summary>
    /// The metadata in the PNG at path, or null when the file is no PNG, holds none, or the
    /// metadata was written for another pixel size.
    /// </summary>
    public static CaptureCalibrationMetadata? TryRead(string path, int width, int height)
    {
        try
        {
            var png = File.ReadAllBytes(path);
            foreach (var chunk in FindChunks(png))
            {
                if (chunk.Type != "iTXt")
                    continue;
                var data = png.AsSpan(chunk.Offset + 8, chunk.Length);
                var crc = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(chunk.Offset + 8 + chunk.Length));
                var keyword = Encoding.Latin1.GetBytes(CaptureCalibrationMetadata.SchemaName + "\0\0\0\0\0");
                if (!data.StartsWith(keyword) || crc != Crc(png.AsSpan(chunk.Offset + 4, chunk.Length + 4)))
                    continue;

                var metadata = JsonSerializer.Deserialize<CaptureCalibrationMetadata>(data[keyword.Length..]);
                return metadata is not null
                       && metadata.Schema == CaptureCalibrationMetadata.SchemaName
                       && metadata.PixelWidth == width
                       && metadata.PixelHeight == height
                       && double.IsFinite(metadata.MillimetresPerPixel)
                       && metadata.MillimetresPerPixel > 0
                    ? metadata
                    : null;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// The mm per saved pixel when one source pixel became pixelsPerSourcePixel saved pixels, or
    /// null without a usable calibration or scale.
    /// </summary>
    public static double? CalculateSavedMillimetresPerPixel(double? millimetresPerPixel, double pixelsPerSourcePixel)
    {
        if (millimetresPerPixel is not { } source || !double.IsFinite(source) || source <= 0
            || !double.IsFinite(pixelsPerSourcePixel) || pixelsPerSourcePixel <= 0)
            return null;
        return source / pixelsPerSourcePixel;
    }

    /// <summary>Offset, type and data length of each whole chunk after the signature.</summary>
    private static IEnumerable<(int Offset, string Type, int Length)> FindChunks(byte[] png)
    {
        if (png.Length < PngSignature.Length || !png.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
            yield break;
        for (var offset = PngSignature.Length; offset + 12 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            if (length < 0 || length > png.Length - offset - 12)
                yield break;
            yield return (offset, Encoding.ASCII.GetString(png, offset + 4, 4), length);
            offset += length + 12;
        }
    }

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes)
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
