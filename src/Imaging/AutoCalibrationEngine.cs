/*
 * Finds a circular calibration marker in a BGRA camera frame and works out which marker it is and
 * the reference diameter in millimetres that goes with it. Scan shrinks the frame to a greyscale
 * copy of at most 1100 pixels on its longer side, picks a dark threshold, and finds dark connected
 * blobs that could be the ring. For the best-scoring circles it reads a nine-cell Hamming-coded
 * band from the full-resolution frame, and for the chosen circle it also matches the bright
 * central letter against 5x7 templates. ResolveMarkerDecision combines the two readings. All state
 * is held in static read-only tables, so calls do not depend on each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveNex.Imaging;

/// <summary>Detects a calibration bull's eye without depending on an operating system camera driver.</summary>
public static class AutoCalibrationEngine
{
    /// <summary>
    /// Holds 20 letters, indexed by decoded marker ID minus one, so ID 1 gives A and ID 20 gives Y;
    /// IDs 0 and 21 to 31 have no letter.
    /// </summary>
    private const string NewMarkerLetters = "ABCDEFGHJKLMNPRTUVXY";

    /// <summary>
    /// Case-insensitive lookup from marker letter to reference diameter in millimetres, used by
    /// Scan whenever the auxiliary code was accepted, and whenever the letter is missing from
    /// LegacyMarkerDiametersMm. The keys are the same 20 letters as NewMarkerLetters and
    /// ControlledGlyphPatterns, falling from 30 at A to 0.05 at Y.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> MarkerDiametersMm = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = 30d,
        ["B"] = 21.424108932d,
        ["C"] = 15.299748117d,
        ["D"] = 10.926115676d,
        ["E"] = 7.802743081d,
        ["F"] = 5.572227258d,
        ["G"] = 3.979333459d,
        ["H"] = 2.841789117d,
        ["J"] = 2.029426653d,
        ["K"] = 1.44928859d,
        ["L"] = 1.034990554d,
        ["M"] = 0.739125012d,
        ["N"] = 0.527836493d,
        ["P"] = 0.376947551d,
        ["R"] = 0.269192179d,
        ["T"] = 0.192240086d,
        ["U"] = 0.137285751d,
        ["V"] = 0.09804083d,
        ["X"] = 0.070014581d,
        ["Y"] = 0.05d
    };

    // Legacy main-set bull's eye diameters. Keep this mapping only to
    // recognise older prototype markers safely.
    private static readonly IReadOnlyDictionary<string, double> LegacyMarkerDiametersMm = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = 30d,
        ["B"] = 20.67622d,
        ["C"] = 14.250202d,
        ["D"] = 9.821344d,
        ["E"] = 6.768942d,
        ["F"] = 4.665205d,
        ["G"] = 3.215293d,
        ["H"] = 2.216004d,
        ["J"] = 1.527286d,
        ["K"] = 1.052617d,
        ["L"] = 0.725471d,
        ["M"] = 0.5d
    };

    // 5x7 template masks for the transparent letters in the generated marker.
    // B-Y omits the earlier ambiguous I and O. The automatic scanner treats a
    // connected bright component as one glyph, so the important class
    // distinctions are open-left C, vertical-open M, digital X, and J/Y tails.
    private static readonly IReadOnlyDictionary<string, bool[]> ControlledGlyphPatterns = new Dictionary<string, bool[]>
    {
        ["A"] = Pattern("00100", "01010", "01010", "10001", "11111", "10001", "10001"),
        ["B"] = Pattern("11110", "10001", "10001", "11110", "10001", "10001", "11110"),
        ["C"] = Pattern("01111", "10000", "10000", "10000", "10000", "10000", "01111"),
        ["D"] = Pattern("11110", "10001", "10001", "10001", "10001", "10001", "11110"),
        ["E"] = Pattern("11111", "10000", "10000", "11110", "10000", "10000", "11111"),
        ["F"] = Pattern("11111", "10000", "10000", "11110", "10000", "10000", "10000"),
        ["G"] = Pattern("01111", "10000", "10000", "10111", "10001", "10001", "01110"),
        ["H"] = Pattern("10001", "10001", "10001", "11111", "10001", "10001", "10001"),
        ["J"] = Pattern("00111", "00010", "00010", "00010", "00010", "10010", "01100"),
        ["K"] = Pattern("10001", "10010", "10100", "11000", "10100", "10010", "10001"),
        ["L"] = Pattern("10000", "10000", "10000", "10000", "10000", "10000", "11111"),
        ["M"] = Pattern("10001", "11011", "10101", "10101", "10001", "10001", "10001"),
        ["N"] = Pattern("10001", "11001", "11001", "10101", "10011", "10011", "10001"),
        ["P"] = Pattern("11110", "10001", "10001", "11110", "10000", "10000", "10000"),
        ["R"] = Pattern("11110", "10001", "10001", "11110", "10100", "10010", "10001"),
        ["T"] = Pattern("11111", "00100", "00100", "00100", "00100", "00100", "00100"),
        ["U"] = Pattern("10001", "10001", "10001", "10001", "10001", "10001", "01110"),
        ["V"] = Pattern("10001", "10001", "10001", "10001", "10001", "01010", "00100"),
        ["X"] = Pattern("10001", "10001", "01010", "00100", "01010", "10001", "10001"),
        ["Y"] = Pattern("10001", "10001", "01010", "00100", "00100", "00100", "00100")
    };

    /// <summary>
    /// Centre, Radius and bounding box are in full-resolution source pixels. Score stays in reduced
    /// scan-image pixels, so scores are only comparable within one Scan call. Radius is the mean of
    /// half the box width and half the box height.
    /// </summary>
    public sealed record CircleCandidate(
        double CenterX,
        double CenterY,
        double Radius,
        double Score,
        double Left,
        double Top,
        double Right,
        double Bottom);

    /// <summary>
    /// Candidates lists every circle that passed the filters, largest radius first. DetectedMarker
    /// and ReferenceDiameterMm are null together, whenever no reading was accepted or a present
    /// band failed.
    /// </summary>
    public sealed record ScanResult(
        int ImageWidth,
        int ImageHeight,
        int DarkThreshold,
        IReadOnlyList<CircleCandidate> Candidates,
        CircleCandidate? SelectedCircle,
        string? DetectedMarker,
        double? ReferenceDiameterMm,
        GlyphDiagnostic? Glyph,
        MarkerCodeDiagnostic? Code,
        string Diagnostic);

    /// <summary>Describes the best shape-only letter match inside the selected circle.</summary>
    public sealed record GlyphDiagnostic(
        string? BestLetter,
        double BestScore,
        double AppearanceScore,
        string? RunnerUp,
        double RunnerUpScore,
        bool Accepted,
        int EnclosedHoles,
        bool RightOpening,
        double UpperCentreInk,
        int LowGray,
        int HighGray,
        int Threshold,
        double FocusVariance)
    {
        /// <summary>
        /// Builds a one-line report with scores shown as percentages, prefixed with "uncertain "
        /// when the match was not accepted. For example, a score of 0.812 prints as 81.2%.
        /// </summary>
        public string Summary => BestLetter is null
            ? "No usable centred bright letter component"
            : (Accepted ? "" : "uncertain ") +
              $"{BestLetter} {BestScore * 100d:0.0}% " +
              $"(shape {AppearanceScore * 100d:0.0}%, " +
              $"runner-up {RunnerUp ?? "-"} {RunnerUpScore * 100d:0.0}%, " +
              $"holes {EnclosedHoles}, right opening {(RightOpening ? "yes" : "no")}, " +
              $"upper-centre ink {UpperCentreInk * 100d:0.0}%)";
    }

    /// <summary>Describes the fixed auxiliary 9-bit Hamming comparison band.</summary>
    public sealed record MarkerCodeDiagnostic(
        string? Letter,
        int MarkerId,
        bool Present,
        bool Accepted,
        int CorrectedBit,
        double OrientationDegrees,
        double Contrast,
        double Confidence,
        string Bits)
    {
        /// <summary>
        /// Gives one of four forms: absent band, accepted with ID and rotation, uncertain with
        /// contrast, or present with no letter. CorrectedBit 0 prints "no correction"; any other
        /// syndrome value is printed as the corrected bit.
        /// </summary>
        public string Summary => !Present
            ? "not present (legacy marker)"
            : Letter is not null
                ? Accepted
                    ? $"{Letter}/ID {MarkerId:00} {Confidence * 100d:0.0}% " +
                      $"({Bits}, rotation {OrientationDegrees:0.0} deg, " +
                      (CorrectedBit == 0 ? "no correction)" : $"corrected bit {CorrectedBit})")
                    : $"uncertain {Letter}/ID {MarkerId:00} " +
                      $"({Bits}, contrast {Contrast:0.0})"
                : $"present but invalid ({Bits}, contrast {Contrast:0.0})";
    }

    /// <summary>
    /// Brings fixed camera resolutions below a bounded scan size and adapts the
    /// edge threshold to reflect mean print brightness, ring brightness and
    /// shadows instead of using one hard-coded pixel value for every light.
    /// </summary>
    public static ScanResult Scan(BgraImageFrame source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only shrinks, never enlarges. A 1920 x 1080 frame gives 1100/1920 = 0.5729, so the scan
        // image is 1100 x 619. Width and height are kept at least 1 so the threshold histogram is
        // never empty.
        var scanScale = Math.Min(1d, 1100d / Math.Max(source.Width, source.Height));
        var width = Math.Max(1, (int)Math.Round(source.Width * scanScale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scanScale));
        // Circle search and thresholding run on the reduced image. Code and glyph reading later
        // sample the full-resolution source through the circle coordinates, which have already
        // been scaled back.
        var gray = CreateScaledGray(source, width, height);
        var threshold = CalculateDarkThreshold(gray);
        var circles = DetectCircles(gray, width, height, threshold, scanScale);
        // Only the 12 best circles by score are decoded, because each decode samples 360 disks
        // plus dozens more. The Radius tie-break makes the order deterministic between equal
        // scores.
        var orderedCandidates = circles
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Radius)
            .Take(12)
            .Select(candidate => new { Circle = candidate, Code = RecognizeMarkerCode(source, candidate) })
            .ToArray();

        // Among comparably capable circle candidates, prefer a valid 9-bit
        // comparison code even if another decoration scored slightly higher.
        var selected = orderedCandidates
            .Where(item => item.Code.Accepted)
            .OrderByDescending(item => item.Code.Confidence)
            .ThenByDescending(item => item.Circle.Score)
            .FirstOrDefault();

        // When no candidate has an accepted code, the fallback is the largest circle in the whole
        // list, which may lie outside the 12 that were decoded. The result is null only when no
        // circle passed the filters at all.
        var selectedCircle = selected?.Circle ?? circles.OrderByDescending(candidate => candidate.Radius).FirstOrDefault();
        var selectedCode = selected?.Code;
        if (selectedCircle is not null && selectedCode is null)
        {
            // Reference equality works because orderedCandidates and circles hold the same record
            // instances. A circle that was not among the 12 is decoded here instead, so a selected
            // circle always has a code diagnostic.
            selectedCode = orderedCandidates.FirstOrDefault(item => ReferenceEquals(item.Circle, selectedCircle))?.Code
                ?? RecognizeMarkerCode(source, selectedCircle);
        }

        // The glyph is read only for the one selected circle, never for the other candidates.
        var glyph = selectedCircle is null ? null : RecognizeControlledGlyph(source, selectedCircle);
        var decision = ResolveMarkerDecision(selectedCode, glyph);
        var code = decision.RecommendedMarker;
        // The legacy table is used only when no code letter was accepted and the glyph letter is
        // one of its keys A to M. For example, an accepted glyph C with no accepted code gives
        // 14.250202, while an accepted code C gives 15.299748117.
        double? referenceDiameterMm = code is null
            ? null
            : decision.CodeCandidate is null && LegacyMarkerDiametersMm.ContainsKey(code)
                ? LegacyMarkerDiametersMm.GetValueOrDefault(code)
                : MarkerDiametersMm.GetValueOrDefault(code);
        var selectedText = selectedCircle is null
            ? "none"
            : $"centre {selectedCircle.CenterX:0.0}, {selectedCircle.CenterY:0.0}; " +
              $"diameter {selectedCircle.Radius * 2:0.0} px";

        // The diagnostic reports the source image size rather than the scan size. It also counts
        // every surviving circle and every decoded candidate.
        var diagnostic =
            "AUTO CAL LINUX\n" +
            $"Image: {source.Width} × {source.Height}\n" +
            $"Dark threshold: {threshold}\n" +
            $"Circle candidates: {circles.Count}\n" +
            $"Code candidates checked: {orderedCandidates.Length}\n" +
            "Selected circle: " + selectedText + "\n" +
            "Controlled glyph: " + (glyph?.Summary ?? "not available") + "\n" +
            "Auxiliary code: " + (selectedCode?.Summary ?? "not available") + "\n" +
            "Marker: " + (code ?? "not confirmed");

        return new ScanResult(
            source.Width,
            source.Height,
            threshold,
            circles,
            selectedCircle,
            code,
            referenceDiameterMm,
            glyph,
            selectedCode,
            diagnostic);
    }

    public sealed record MarkerDecision(
        string? RecommendedMarker,
        string? CodeCandidate,
        string? GlyphCandidate,
        bool CandidatesDisagree);

    /// <summary>
    /// Prefers the auxiliary 9-bit code when it is accepted. The controlled
    /// glyph remains visible as a rejected-alternative diagnostic, but it no
    /// longer overrides a marker-controlled comparison mask.
    ///
    /// If the band region is absent because genuinely old marker art was used,
    /// the older controlled-glyph result remains the recommendation.
    /// </summary>
    public static MarkerDecision ResolveMarkerDecision(
        MarkerCodeDiagnostic? code,
        GlyphDiagnostic? glyph)
    {
        // Each side counts only when its own Accepted flag is set. Outcomes: an accepted code
        // always wins. A present but unaccepted band yields no marker even if the glyph was
        // accepted. An absent band, or a null code, falls back to the accepted glyph letter.
        // CandidatesDisagree is set only when both were accepted and differ, ignoring case.
        var glyphCandidate = glyph?.Accepted == true ? glyph.BestLetter : null;
        var codeCandidate = code?.Accepted == true ? code.Letter : null;
        var disagree = codeCandidate is not null && glyphCandidate is not null &&
                       !string.Equals(codeCandidate, glyphCandidate, StringComparison.OrdinalIgnoreCase);

        return new MarkerDecision(
            // Once a marker band is present, keep the auxiliary comparison code as
            // the sole authority that decides whether the marker is matched.
            codeCandidate ?? (code?.Present == true ? null : glyphCandidate),
            codeCandidate,
            glyphCandidate,
            disagree);
    }

    /// <summary>
    /// Nearest-neighbour resampling into a row-major array of integer luminance values from 0 to
    /// 255. Pixels are not averaged, so thin features can be skipped when shrinking.
    /// </summary>
    private static int[] CreateScaledGray(BgraImageFrame source, int width, int height)
    {
        var result = new int[checked(width * height)];
        for (var y = 0; y < height; y++)
        {
            // Maps the centre of each destination pixel to the source. For 1920 to 1100,
            // destination x 0 maps to 0.5 x 1920 / 1100 - 0.5 = 0.37, which rounds to source 0.
            // The clamp keeps the last row and column inside the frame.
            var sourceY = Math.Clamp((int)Math.Round((y + 0.5d) * source.Height / height - 0.5d), 0, source.Height - 1);
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Clamp((int)Math.Round((x + 0.5d) * source.Width / width - 0.5d), 0, source.Width - 1);
                // Pixels are four bytes in B, G, R, A order, so blue is at the offset and red two
                // bytes after it. Alpha is ignored.
                var offset = checked(((sourceY * source.Width) + sourceX) * 4);
                var b = source.Pixels[offset];
                var g = source.Pixels[offset + 1];
                var r = source.Pixels[offset + 2];
                // Integer weights of 30, 59 and 11 percent. For example, r 200, g 100 and b 50
                // give (6000 + 5900 + 550) / 100 = 124, truncated.
                result[(y * width) + x] = (r * 30 + g * 59 + b * 11) / 100;
            }
        }

        return result;
    }

    private static List<CircleCandidate> DetectCircles(
        int[] gray,
        int width,
        int height,
        int threshold,
        double scanScale)
    {
        // A pixel counts as dark only when it is strictly below the threshold. Each 4-connected
        // dark component becomes at most one candidate, and every pixel is visited once across all
        // components.
        var dark = gray.Select(value => value < threshold).ToArray();
        var visited = new bool[dark.Length];
        var queue = new Queue<int>();
        var candidates = new List<CircleCandidate>();
        // Area limits scale with the scan image. At 1100 x 619, the minimum is max(16, 680900 /
        // 180000 = 3) = 16 pixels and the maximum is a third of the image, 226966 pixels.
        var minimumArea = Math.Max(16, width * height / 180_000);
        var maximumArea = width * height / 3;

        for (var start = 0; start < dark.Length; start++)
        {
            if (!dark[start] || visited[start])
            {
                continue;
            }

            visited[start] = true;
            queue.Enqueue(start);
            var area = 0;
            var left = width;
            var right = 0;
            var top = height;
            var bottom = 0;
            var sumX = 0d;
            var sumY = 0d;

            // Marks a pixel visited when it is queued rather than when it is dequeued, so no pixel
            // enters the queue twice. The x and y range check stops cell - 1 and cell + 1 from
            // wrapping onto the neighbouring row.
            void Enqueue(int neighbor, int neighborX, int neighborY)
            {
                if (neighborX < 0 || neighborX >= width ||
                    neighborY < 0 || neighborY >= height ||
                    visited[neighbor] || !dark[neighbor])
                {
                    return;
                }

                visited[neighbor] = true;
                queue.Enqueue(neighbor);
            }

            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                var x = cell % width;
                var y = cell / width;
                area++;
                sumX += x;
                sumY += y;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);

                Enqueue(cell - 1, x - 1, y);
                Enqueue(cell + 1, x + 1, y);
                Enqueue(cell - width, x, y - 1);
                Enqueue(cell + width, x, y + 1);
            }

            // Components outside the area range are still fully flooded and marked visited before
            // being dropped. This keeps their pixels from seeding another search.
            if (area < minimumArea || area > maximumArea)
            {
                continue;
            }

            var boundsWidth = right - left + 1;
            var boundsHeight = bottom - top + 1;
            var aspect = (double)boundsWidth / boundsHeight;
            var fill = (double)area / (boundsWidth * boundsHeight);
            // Despite the name, this is the mean of half the box width and half the box height, a
            // radius estimate. It is stored as Radius, and Scan doubles it to print the diameter.
            var diameter = (boundsWidth + boundsHeight) / 4d;
            // Keeps near-square boxes with partial fill: a thin ring covers little of its box, and
            // a solid disk covers about 0.785 of it. Boxes above 0.92 fill, or with a radius under
            // 3 pixels, are rejected.
            if (aspect < 0.65d || aspect > 1.55d || fill < 0.05d || fill > 0.92d || diameter < 3d)
            {
                continue;
            }

            var centerX = sumX / area;
            var centerY = sumY / area;
            // Requires the whole circle around the centroid to sit at least the edge margin inside
            // the image. For example, radius 100 gives a margin of max(4, 8) = 8 pixels, so the
            // centroid x must lie between 108 and width - 108.
            var edge = Math.Max(4d, diameter * 0.08d);
            if (centerX - diameter <= edge || centerY - diameter <= edge ||
                centerX + diameter >= width - edge || centerY + diameter >= height - edge)
            {
                continue;
            }

            var roundness = Math.Clamp(1d - Math.Abs(1d - aspect), 0d, 1d);
            // Uses two targets: a fill under 0.35 is scored against 0.16 with tolerance 0.18, and
            // anything else against 0.72 with tolerance 0.35. For example, fill 0.25 gives 1 -
            // 0.09 / 0.18 = 0.5.
            var ringArc = Math.Clamp(
                1d - Math.Abs(fill - (fill < 0.35d ? 0.16d : 0.72d)) / (fill < 0.35d ? 0.18d : 0.35d),
                0d,
                1d);
            var centerBias = Math.Clamp(
                1d - Math.Sqrt(Math.Pow(centerX - width / 2d, 2d) + Math.Pow(centerY - height / 2d, 2d)) / (Math.Min(width, height) * 0.55d),
                0d,
                1d);
            // The weights add up to 1, so a score runs from 0.45 to 1.0 times the radius, and
            // larger circles dominate. Radius 100 with roundness 1, ringArc 0.5 and centerBias 0.8
            // gives 100 x (0.45 + 0.25 + 0.10 + 0.08) = 88.
            var score = diameter * (0.45d + 0.25d * roundness + 0.20d * ringArc + 0.10d * centerBias);
            // Every coordinate except Score is divided by scanScale to return to source pixels.
            candidates.Add(new CircleCandidate(
                centerX / scanScale,
                centerY / scanScale,
                diameter / scanScale,
                score,
                left / scanScale,
                top / scanScale,
                right / scanScale,
                bottom / scanScale));
        }

        // Ordering by radius here is the order used by the fallback in Scan.
        return candidates.OrderByDescending(candidate => candidate.Radius).ToList();
    }

    /// <summary>
    /// Returns a threshold between 45 and 200 for the dark mask. It is built from the 2nd and 98th
    /// percentiles and an Otsu split of a 256-bin histogram.
    /// </summary>
    private static int CalculateDarkThreshold(IReadOnlyList<int> gray)
    {
        var histogram = new int[256];
        foreach (var value in gray)
        {
            histogram[Math.Clamp(value, 0, 255)]++;
        }

        var low = Percentile(histogram, gray.Count, 0.02d);
        var high = Percentile(histogram, gray.Count, 0.98d);
        // For very flat images the midpoint is used directly. Returning early also keeps the later
        // clamp valid, because the later bounds low + 4 and high - 4 are only ordered when high -
        // low is at least 8.
        if (high - low < 20)
        {
            return Math.Clamp((low + high) / 2, 45, 200);
        }

        var total = histogram.Select((count, index) => (double)index * count).Sum();
        var backgroundCount = 0;
        var backgroundSum = 0d;
        var bestVariance = -1d;
        var bestThreshold = 95;
        // Otsu search: for each cut value, the low class holds grey levels up to and including the
        // cut. The cut that maximises the between-class variance is kept, and 95 is used only if
        // no cut is ever evaluated.
        for (var candidate = 0; candidate < 255; candidate++)
        {
            backgroundCount += histogram[candidate];
            if (backgroundCount == 0)
            {
                continue;
            }

            var foregroundCount = gray.Count - backgroundCount;
            if (foregroundCount == 0)
            {
                break;
            }

            backgroundSum += candidate * histogram[candidate];
            var backgroundMean = backgroundSum / backgroundCount;
            var foregroundMean = (total - backgroundSum) / foregroundCount;
            var difference = backgroundMean - foregroundMean;
            var variance = (double)backgroundCount * foregroundCount * difference * difference;
            if (variance > bestVariance)
            {
                bestVariance = variance;
                bestThreshold = candidate;
            }
        }

        // Otsu alone can select 0/255 when a print is almost entirely black and
        // white. A hard floor prevents a broad black square printed around the
        // white ring from being accepted. The raised percentile clip remains a
        // lower robustness bound for dulled contrast without erasing lighter ink.
        var percentileClip = (low + high) / 2;
        // Blends Otsu with the percentile midpoint, then clamps twice. For example, low 20, high
        // 230 and Otsu 110 give 0.75 x 110 + 0.25 x 125 = 113.75, which rounds to 114. That lies
        // inside [24, 226] and [45, 200], so the threshold is 114.
        return Math.Clamp(Math.Clamp((int)Math.Round(bestThreshold * 0.75d + percentileClip * 0.25d), low + 4, high - 4), 45, 200);
    }

    /// <summary>
    /// Returns the smallest grey value whose cumulative count reaches ceil(total x fraction). For
    /// 1000 pixels at 0.02, that is the value of the 20th darkest pixel. The target is clamped to
    /// at least 1, so fraction 0 gives the darkest value present.
    /// </summary>
    private static int Percentile(IReadOnlyList<int> histogram, int total, double fraction)
    {
        var target = Math.Clamp((int)Math.Ceiling(total * fraction), 1, total);
        var running = 0;
        for (var value = 0; value < histogram.Count; value++)
        {
            running += histogram[value];
            if (running >= target)
            {
                return value;
            }
        }

        return histogram.Count - 1;
    }

    /// <summary>
    /// Reads a ten-position band at 0.72 of the radius, spaced 36 degrees apart. The brightest
    /// position is taken as the anchor, and the nine positions after it are read as bits.
    /// Brightness is measured against a background ring at 0.58 of the radius.
    /// </summary>
    private static MarkerCodeDiagnostic RecognizeMarkerCode(BgraImageFrame source, CircleCandidate circle)
    {
        // Circles under 12 source pixels of radius are reported as absent, with no sampling. In
        // ResolveMarkerDecision that lets the glyph decide.
        if (circle.Radius < 12d)
        {
            return new MarkerCodeDiagnostic(null, 0, false, false, 0, 0d, 0d, 0d, "-------");
        }

        const double bandRadiusFactor = 0.72d;
        var bandRadius = circle.Radius * bandRadiusFactor;
        var bandSampleRadius = Math.Clamp(circle.Radius * 0.09d, 1.5d, 24.0d);
        var cellSampleRadius = Math.Clamp(circle.Radius * 0.055d, 1.1d, 14.0d);
        var backgroundSampleRadius = Math.Clamp(circle.Radius * 0.025d, 1.0d, 9.0d);
        // Takes 32 samples every 11.25 degrees. Sorting them and taking the upper median at index
        // 16 makes the background level ignore a few samples that land on ink or a bright cell.
        var background = Enumerable.Range(0, 32)
            .Select(index => SampleDiskGray(
                source,
                circle.CenterX + (Math.Cos(index * Math.PI / 16d) * circle.Radius * 0.58d),
                circle.CenterY + (Math.Sin(index * Math.PI / 16d) * circle.Radius * 0.58d),
                backgroundSampleRadius))
            .OrderBy(value => value)
            .ToArray();
        var medianBackground = background[background.Length / 2];

        // Search for the bright centroid of one wide double band. This absorbs a
        // modest focus/alignment error instead of depending on a marker-specific
        // cardinal anchor.
        var bestAngle = 0d;
        var bestBand = double.MinValue;
        // Searches whole degrees from 0 to 359 for the brightest band sample. bestAngle stays in
        // degrees and is reported as OrientationDegrees.
        for (var step = 0; step < 360; step++)
        {
            var angle = step * Math.PI / 180d;
            var value = SampleDiskGray(
                source,
                circle.CenterX + Math.Cos(angle) * bandRadius,
                circle.CenterY + Math.Sin(angle) * bandRadius,
                bandSampleRadius);
            if (value > bestBand)
            {
                bestBand = value;
                bestAngle = step;
            }
        }

        var orientation = bestAngle * Math.PI / 180d;
        var worstGap = double.MinValue;
        // The nine positions at 36-degree steps after the anchor cover the rest of the band.
        // worstGap is the brightest of them, so separation measures how far the anchor stands out
        // above every other position.
        for (var gap = 1; gap <= 9; gap++)
        {
            var angle = orientation + gap * Math.PI / 5d;
            worstGap = Math.Max(worstGap, SampleDiskGray(
                source,
                circle.CenterX + Math.Cos(angle) * bandRadius,
                circle.CenterY + Math.Sin(angle) * bandRadius,
                bandSampleRadius));
        }

        var contrast = bestBand - medianBackground;
        // Separation is forced to 0 when the band is not brighter than the background, which
        // avoids dividing by zero or by a negative value. For example, bestBand 180, background 80
        // and worstGap 150 give a contrast of 100 and a separation of 0.30.
        var separation = contrast <= 0d ? 0d : (bestBand - worstGap) / contrast;
        var present = contrast >= 12d && separation >= 0.08d;
        var rawBits = new bool[9];
        var values = new double[9];
        for (var slot = 0; slot < rawBits.Length; slot++)
        {
            // Uses the same angles as the gap loop but a smaller sampling disk, so each bit is
            // read from nearer the cell centre.
            var angle = orientation + (slot + 1) * Math.PI / 5d;
            var value = SampleDiskGray(
                source,
                circle.CenterX + Math.Cos(angle) * bandRadius,
                circle.CenterY + Math.Sin(angle) * bandRadius,
                cellSampleRadius);
            // Strength is the cell's brightness as a fraction of anchor contrast, and 0.30 or more
            // reads as a 1. Contrast of 1 or less makes every strength 0 and every bit 0.
            var strength = contrast <= 1d ? 0d : (value - medianBackground) / contrast;
            values[slot] = strength;
            rawBits[slot] = strength >= 0.30d;
        }

        var bits = string.Concat(rawBits.Select(value => value ? '1' : '0'));
        // Bits are decoded even when the band is judged absent. Present only gates acceptance and
        // what the summary shows.
        var (markerId, correctedBit) = DecodeHamming95(rawBits);
        // IDs are decoded from five data bits, so they run from 0 to 31. Only 1 to 20 map to a
        // letter, and the rest leave Letter null, which blocks acceptance.
        var letter = markerId is >= 1 and <= 20
            ? NewMarkerLetters[markerId - 1].ToString()
            : null;
        // Measures how far each cell lies from the 0.30 bit threshold, relative to 0.30, capped at
        // 1 and averaged. For example, strength 0.9 gives 1, and 0.1 gives 0.667.
        var confidenceMargin = values.Average(value => Math.Clamp(Math.Abs(value - 0.30d) / 0.30d, 0d, 1d));
        // Confidence is the weakest of three normalised factors: contrast above 12 over 90,
        // separation above 0.08 over 0.55, and the bit margin. It is used to rank accepted
        // candidates in Scan.
        var confidence = Math.Min(
            Math.Clamp((contrast - 12d) / 90d, 0d, 1d),
            Math.Min(
                Math.Clamp((separation - 0.08d) / 0.55d, 0d, 1d),
                confidenceMargin));
        // Acceptance is stricter than presence: contrast must be at least 24 and separation at
        // least 0.20. A band that needed a bit corrected must also have a bit margin of at least
        // 0.48 instead of 0.34.
        var accepted = present && letter is not null && contrast >= 24d && separation >= 0.20d
            && confidenceMargin >= (correctedBit == 0 ? 0.34d : 0.48d);
        return new MarkerCodeDiagnostic(
            letter,
            markerId,
            present,
            accepted,
            correctedBit,
            bestAngle,
            contrast,
            confidence,
            bits);
    }

    // Interprets cells 1-9 as Bell Labs/Hamming(9,5) with 20 marker IDs.
    private static (int MarkerId, int CorrectedBit) DecodeHamming95(IReadOnlyList<bool> source)
    {
        // Bit numbers 1 to 9 follow Hamming positions. Parity checks 1, 2, 4 and 8 each XOR the
        // bits whose position has that flag, and the syndrome names the position to flip. The
        // input list is copied, so the caller's bits are left unchanged.
        var bits = source.ToArray();
        var syndrome = 0;
        foreach (var parity in new[] { 1, 2, 4, 8 })
        {
            var parityBit = false;
            for (var bitNumber = 1; bitNumber <= 9; bitNumber++)
            {
                if ((bitNumber & parity) != 0)
                {
                    parityBit ^= bits[bitNumber - 1];
                }
            }

            if (parityBit)
            {
                syndrome |= parity;
            }
        }

        // A syndrome from 1 to 9 flips that one bit and is returned as CorrectedBit. A syndrome of
        // 0 means no error. Two or more bit errors can still give a syndrome from 1 to 9 and
        // decode to a wrong ID.
        if (syndrome is >= 1 and <= 9)
        {
            bits[syndrome - 1] = !bits[syndrome - 1];
        }
        else if (syndrome > 9)
        {
            // A four-bit syndrome outside the nine-cell block cannot be repaired.
            return (0, syndrome);
        }

        // The data bits are positions 3, 5, 6, 7 and 9, worth 1, 2, 4, 8 and 16. For example,
        // 111000000 passes every parity check and decodes to ID 1, A. A read of 101000000 gives
        // syndrome 2, flips bit 2 back, and still returns ID 1.
        return ((bits[2] ? 1 : 0) + (bits[4] ? 2 : 0) + (bits[5] ? 4 : 0) + (bits[6] ? 8 : 0) + (bits[8] ? 16 : 0), syndrome);
    }

    /// <summary>
    /// Averages luminance over source pixels whose centres fall within the radius, clipped to the
    /// frame. It works on the full-resolution frame in source coordinates. A disk entirely off the
    /// image returns 0.
    /// </summary>
    private static double SampleDiskGray(BgraImageFrame source, double centerX, double centerY, double radius)
    {
        var minX = Math.Max(0, (int)Math.Floor(centerX - radius));
        var maxX = Math.Min(source.Width - 1, (int)Math.Ceiling(centerX + radius));
        var minY = Math.Max(0, (int)Math.Floor(centerY - radius));
        var maxY = Math.Min(source.Height - 1, (int)Math.Ceiling(centerY + radius));
        var radiusSquared = radius * radius;
        var total = 0L;
        var samples = 0;
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var dx = x + 0.5d - centerX;
                var dy = y + 0.5d - centerY;
                if (dx * dx + dy * dy > radiusSquared)
                {
                    continue;
                }

                var offset = checked(((y * source.Width) + x) * 4);
                total += (source.Pixels[offset + 2] * 30 + source.Pixels[offset + 1] * 59 + source.Pixels[offset] * 11) / 100;
                samples++;
            }
        }

        // Integer luminance is summed in a long and divided only at the end, so the mean keeps its
        // fraction.
        return samples == 0 ? 0d : (double)total / samples;
    }

    /// <summary>
    /// Locates the bright controlled glyph inside a stable circular analysis
    /// window and matches it by shape only. This deliberately avoids OCR,
    /// rotation, glyph thickness and physical size assumptions.
    /// </summary>
    private static GlyphDiagnostic RecognizeControlledGlyph(BgraImageFrame source, CircleCandidate circle)
    {
        // Resamples a square of side 1.16 times the radius, or at least 24 pixels, around the
        // circle centre into a fixed 208 x 208 grid. This makes later pixel limits such as 40
        // pixels and the hole size independent of image resolution.
        const int side = 208;
        var analysisRadius = Math.Max(12d, circle.Radius * 0.58d);
        var gray = new int[side * side];
        var index = 0;
        for (var y = 0; y < side; y++)
        {
            var sourceY = Math.Clamp(
                (int)Math.Round(circle.CenterY - analysisRadius + (y + 0.5d) * (analysisRadius * 2d / side)),
                0,
                source.Height - 1);
            for (var x = 0; x < side; x++)
            {
                var sourceX = Math.Clamp(
                    (int)Math.Round(circle.CenterX - analysisRadius + (x + 0.5d) * (analysisRadius * 2d / side)),
                    0,
                    source.Width - 1);
                var pixelOffset = checked(((sourceY * source.Width) + sourceX) * 4);
                gray[index++] = (source.Pixels[pixelOffset + 2] * 30 +
                                 source.Pixels[pixelOffset + 1] * 59 +
                                 source.Pixels[pixelOffset] * 11) / 100;
            }
        }

        var low = PercentileFromValues(gray, 0.03d);
        var high = PercentileFromValues(gray, 0.97d);
        // When the 3rd and 97th percentiles are within 4 levels, the full 0 to 255 range is used
        // instead. The threshold then lands at 140 rather than between two nearly equal values.
        if (high <= low + 4)
        {
            low = 0;
            high = 255;
        }

        // The bright threshold sits 55 percent of the way from low to high. For example, low 40
        // and high 220 give 40 + 99 = 139, and pixels at or above it count as bright.
        var threshold = low + (int)Math.Round((high - low) * 0.55d);
        var match = MatchControlledGlyph(gray, threshold, side);
        return new GlyphDiagnostic(
            match.Letter,
            match.Score,
            match.AppearanceScore,
            match.RunnerUp,
            match.RunnerUpScore,
            match.Accepted,
            match.EnclosedHoles,
            match.RightOpening,
            match.UpperCentreInk,
            low,
            high,
            threshold,
            CalculateFocusVariance(gray, side));
    }

    private sealed record ControlledGlyphMatch(
        string? Letter,
        double Score,
        double AppearanceScore,
        string? RunnerUp,
        double RunnerUpScore,
        bool Accepted,
        int EnclosedHoles,
        bool RightOpening,
        double UpperCentreInk);

    /// <summary>
    /// Picks one 4-connected bright component as the glyph, preferring large components near the
    /// window centre. It resamples that component's bounding box onto the 5x7 template grid and
    /// scores every template by cell agreement and topology.
    /// </summary>
    private static ControlledGlyphMatch MatchControlledGlyph(int[] gray, int threshold, int sourceSide)
    {
        var bright = gray.Select(value => value >= threshold).ToArray();
        var visited = new bool[bright.Length];
        var queue = new Queue<int>();
        List<int>? bestComponent = null;
        var bestScore = double.MinValue;

        // As in DetectCircles, pixels are marked when queued and the range check prevents row
        // wrap-around.
        void Enqueue(int neighbor, int x, int y)
        {
            if (x < 0 || x >= sourceSide || y < 0 || y >= sourceSide || visited[neighbor] || !bright[neighbor])
            {
                return;
            }

            visited[neighbor] = true;
            queue.Enqueue(neighbor);
        }

        for (var start = 0; start < bright.Length; start++)
        {
            if (!bright[start] || visited[start])
            {
                continue;
            }

            visited[start] = true;
            queue.Enqueue(start);
            var component = new List<int>();
            var left = sourceSide;
            var right = 0;
            var top = sourceSide;
            var bottom = 0;
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                component.Add(cell);
                var x = cell % sourceSide;
                var y = cell / sourceSide;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);

                Enqueue(cell - 1, x - 1, y);
                Enqueue(cell + 1, x + 1, y);
                Enqueue(cell - sourceSide, x, y - 1);
                Enqueue(cell + sourceSide, x, y + 1);
            }

            var componentWidth = right - left + 1;
            var componentHeight = bottom - top + 1;
            // Components under 40 pixels, or with a box narrower than 5 or shorter than 8, are
            // ignored as noise. If none remain, no letter is reported.
            if (component.Count < 40 || componentWidth < 5 || componentHeight < 8)
            {
                continue;
            }

            var centreX = (left + right) / 2d;
            var centreY = (top + bottom) / 2d;
            var distance = Math.Sqrt(Math.Pow(centreX - sourceSide / 2d, 2d) + Math.Pow(centreY - sourceSide / 2d, 2d));
            // Each pixel of distance from the window centre costs 14 pixels of area. For example,
            // a 900-pixel component 20 pixels off centre scores 620, and loses to a 700-pixel one
            // at the centre.
            var componentScore = component.Count - distance * 14d;
            if (componentScore > bestScore)
            {
                bestScore = componentScore;
                bestComponent = component;
            }
        }

        if (bestComponent is null)
        {
            return new ControlledGlyphMatch(null, 0d, 0d, null, 0d, false, 0, false, 0d);
        }

        // Only the chosen component is drawn into the mask, so other bright regions inside its
        // bounding box count as background.
        var mask = new bool[bright.Length];
        var minimumX = sourceSide;
        var maximumX = 0;
        var minimumY = sourceSide;
        var maximumY = 0;
        foreach (var cell in bestComponent)
        {
            mask[cell] = true;
            var x = cell % sourceSide;
            var y = cell / sourceSide;
            minimumX = Math.Min(minimumX, x);
            maximumX = Math.Max(maximumX, x);
            minimumY = Math.Min(minimumY, y);
            maximumY = Math.Max(maximumY, y);
        }

        var componentWidthFinal = maximumX - minimumX + 1;
        var componentHeightFinal = maximumY - minimumY + 1;
        if (componentWidthFinal < 5 || componentHeightFinal < 8)
        {
            return new ControlledGlyphMatch(null, 0d, 0d, null, 0d, false, 0, false, 0d);
        }

        var observed = new double[7 * 5];
        for (var row = 0; row < 7; row++)
        {
            // Row and column bands use floor for the start and ceiling for the end, so
            // neighbouring cells can share a pixel line. For example, for a height of 10, row 0
            // covers y 0 to 1 and row 1 covers y 1 to 2.
            var y0 = minimumY + (int)Math.Floor(row * componentHeightFinal / 7d);
            var y1 = minimumY + (int)Math.Ceiling((row + 1) * componentHeightFinal / 7d) - 1;
            for (var column = 0; column < 5; column++)
            {
                var x0 = minimumX + (int)Math.Floor(column * componentWidthFinal / 5d);
                var x1 = minimumX + (int)Math.Ceiling((column + 1) * componentWidthFinal / 5d) - 1;
                var samples = 0;
                var ink = 0;
                for (var y = y0; y <= y1; y++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        samples++;
                        if (mask[y * sourceSide + x])
                        {
                            ink++;
                        }
                    }
                }

                observed[row * 5 + column] = samples == 0 ? 0d : (double)ink / samples;
            }
        }

        var topology = AnalyzeGlyphTopology(mask, sourceSide, minimumX, minimumY, maximumX, maximumY);
        var scores = ControlledGlyphPatterns
            .Select(pair =>
            {
                // Appearance is the mean over 35 cells of ink fraction where the template is set
                // and of 1 minus it where the template is clear.
                var appearance = pair.Value
                    .Select((expected, cell) => expected ? observed[cell] : 1d - observed[cell])
                    .Average();
                // A template with the wrong hole count gets 0 for topology, which caps its score
                // at 0.80 times appearance.
                var score = appearance * 0.80d + CalculateTopologyScore(pair.Key, topology) * 0.20d;
                return new { Letter = pair.Key, AppearanceScore = appearance, Score = score };
            })
            .OrderByDescending(item => item.Score)
            .ToArray();
        var best = scores[0];
        var runnerUp = scores.Length > 1 ? scores[1] : null;
        var margin = best.Score - (runnerUp?.Score ?? 0d);
        // Two acceptance paths: a score of at least 0.75 with a 0.03 lead, or a score of at least
        // 0.70 with appearance at least 0.60 and a 0.06 lead. With 20 templates there is always a
        // runner-up.
        var accepted = (best.Score >= 0.75d && margin >= 0.03d) ||
                       (best.Score >= 0.70d && best.AppearanceScore >= 0.60d && margin >= 0.06d);
        return new ControlledGlyphMatch(
            best.Letter,
            best.Score,
            best.AppearanceScore,
            runnerUp?.Letter,
            runnerUp?.Score ?? 0d,
            accepted,
            topology.EnclosedHoles,
            topology.RightOpening,
            topology.UpperCentreInk);
    }

    private sealed record GlyphTopology(int EnclosedHoles, bool RightOpening, double UpperCentreInk);

    /// <summary>
    /// Measures three properties in the component's bounding box: enclosed holes, exterior
    /// background reaching the central window, and ink density in the upper middle.
    /// </summary>
    private static GlyphTopology AnalyzeGlyphTopology(
        IReadOnlyList<bool> componentMask,
        int sourceSide,
        int left,
        int top,
        int right,
        int bottom)
    {
        var width = right - left + 1;
        var height = bottom - top + 1;
        var local = new bool[checked(width * height)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                local[y * width + x] = componentMask[(top + y) * sourceSide + left + x];
            }
        }

        // A one-pixel morphological close keeps half-tone ink together while
        // preserving the true holes of D and B. Exterior flood fill then
        // identifies enclosed background rather than the marker ring's hole.
        var closed = ErodeMask(DilateMask(local, width, height), width, height);
        // Flood-fills background from every border pixel of the box. Any background that stays
        // unreached afterwards lies inside ink and is treated as a hole.
        var outside = new bool[local.Length];
        var queue = new Queue<int>();
        void EnqueueBackground(int x, int y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                return;
            }

            var cell = y * width + x;
            if (closed[cell] || outside[cell])
            {
                return;
            }

            outside[cell] = true;
            queue.Enqueue(cell);
        }

        for (var x = 0; x < width; x++)
        {
            EnqueueBackground(x, 0);
            EnqueueBackground(x, height - 1);
        }

        for (var y = 1; y < height - 1; y++)
        {
            EnqueueBackground(0, y);
            EnqueueBackground(width - 1, y);
        }

        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            var x = cell % width;
            var y = cell / width;
            EnqueueBackground(x - 1, y);
            EnqueueBackground(x + 1, y);
            EnqueueBackground(x, y - 1);
            EnqueueBackground(x, y + 1);
        }

        // The minimum hole size is 10 pixels or 0.4 percent of the box, whichever is larger. For
        // example, a 60 x 80 box needs holes of at least max(10, 19) = 19 pixels.
        var minimumHole = Math.Max(10, local.Length / 250);
        var visitedHole = new bool[local.Length];
        var holes = 0;
        void VisitHole(int x, int y)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
            {
                return;
            }

            var cell = y * width + x;
            if (closed[cell] || outside[cell] || visitedHole[cell])
            {
                return;
            }

            visitedHole[cell] = true;
            queue.Enqueue(cell);
        }

        // Each unmarked, unreached background region is flooded once. The queue is reused here,
        // which works because the exterior flood has emptied it.
        for (var cell = 0; cell < local.Length; cell++)
        {
            if (closed[cell] || outside[cell] || visitedHole[cell])
            {
                continue;
            }

            var size = 0;
            visitedHole[cell] = true;
            queue.Enqueue(cell);
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                size++;
                var x = item % width;
                var y = item / width;
                VisitHole(x - 1, y);
                VisitHole(x + 1, y);
                VisitHole(x, y - 1);
                VisitHole(x, y + 1);
            }

            if (size >= minimumHole)
            {
                holes++;
            }
        }

        // Only exterior background that reaches the central window counts as
        // an opening; corner background around the glyph does not.
        var rightColumns = 0;
        var rightOpenings = 0;
        // Despite the names, this window is the central 28 to 72 percent of both width and height,
        // and the count is of pixels rather than columns. An opening is reported when at least 8
        // percent of it was reached by the exterior flood.
        var rightX0 = (int)Math.Floor(width * 0.28d);
        var rightX1 = (int)Math.Ceiling(width * 0.72d) - 1;
        var rightY0 = (int)Math.Floor(height * 0.28d);
        var rightY1 = (int)Math.Ceiling(height * 0.72d) - 1;
        for (var y = rightY0; y <= rightY1; y++)
        {
            for (var x = rightX0; x <= rightX1; x++)
            {
                rightColumns++;
                rightOpenings += outside[y * width + x] ? 1 : 0;
            }
        }

        // A box too small to give the window any pixels reports no opening.
        var rightOpening = rightColumns > 0 && rightOpenings >= rightColumns * 0.08d;

        var centreColumns = 0;
        var centreInk = 0;
        var centreX0 = (int)Math.Floor(width * 0.28d);
        var centreX1 = (int)Math.Ceiling(width * 0.72d) - 1;
        var centreY0 = 0;
        // Covers the same horizontal middle band, from the top row down to 46 percent of the
        // height. Ink is counted on the closed mask, so one-pixel gaps do not lower it.
        var centreY1 = (int)Math.Ceiling(height * 0.46d) - 1;
        for (var y = centreY0; y <= centreY1; y++)
        {
            for (var x = centreX0; x <= centreX1; x++)
            {
                centreColumns++;
                centreInk += closed[y * width + x] ? 1 : 0;
            }
        }

        // Hole counts above 3 are reported as 3. No template expects more than 2, so any such
        // glyph gets a topology score of 0.
        return new GlyphTopology(
            Math.Min(holes, 3),
            rightOpening,
            centreColumns == 0 ? 0d : (double)centreInk / centreColumns);
    }

    private static double CalculateTopologyScore(string letter, GlyphTopology topology)
    {
        // Only B expects two holes and only A, P, D and R expect one. Every other letter expects
        // none, so stray holes cost those letters all of their topology share.
        var expectedHoles = letter switch
        {
            "B" => 2,
            "A" or "P" or "D" or "R" => 1,
            _ => 0
        };
        // A wrong hole count returns 0 before any letter-specific rule is applied.
        if (topology.EnclosedHoles != expectedHoles)
        {
            return 0d;
        }

        // For M, upper-centre ink of 0.08 or less gives 0.65, and 0.26 or more gives 1.0. H is the
        // mirror, so ink of 0.26 gives H 0.65 and M 1.0. Letters with no rule get 1 once the hole
        // count matches.
        return letter switch
        {
            // C's open side is the right-hand side. The marker ring cannot
            // provide that evidence because the automatic scan excludes it.
            "C" => topology.RightOpening ? 1d : 0.45d,
            "D" => topology.RightOpening ? 0.45d : 1d,
            // Digital M needs an internal vertical notch; H keeps its ink
            // present at the top-centre column.
            "M" => 0.65d + 0.35d * Math.Clamp((topology.UpperCentreInk - 0.08d) / 0.18d, 0d, 1d),
            "H" => 0.65d + 0.35d * (1d - Math.Clamp((topology.UpperCentreInk - 0.08d) / 0.18d, 0d, 1d)),
            _ => 1d
        };
    }

    /// <summary>
    /// A 3x3 dilation: a pixel is set when any in-range neighbour, including itself, is set. The
    /// !value test on the outer loop stops scanning once a set neighbour is found.
    /// </summary>
    private static bool[] DilateMask(IReadOnlyList<bool> source, int width, int height)
    {
        var output = new bool[source.Count];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = false;
                for (var dy = -1; dy <= 1 && !value; dy++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        var ny = y + dy;
                        if (nx < 0 || nx >= width || ny < 0 || ny >= height)
                        {
                            continue;
                        }

                        if (source[ny * width + nx])
                        {
                            value = true;
                            break;
                        }
                    }
                }

                output[y * width + x] = value;
            }
        }

        return output;
    }

    /// <summary>
    /// A 3x3 erosion: a pixel stays set only when all nine neighbours are set. Positions beyond the
    /// edge count as unset, so every pixel on the outer one-pixel border of the mask comes out
    /// unset.
    /// </summary>
    private static bool[] ErodeMask(IReadOnlyList<bool> source, int width, int height)
    {
        var output = new bool[source.Count];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = true;
                for (var dy = -1; dy <= 1 && value; dy++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        var ny = y + dy;
                        if (nx < 0 || nx >= width || ny < 0 || ny >= height || !source[ny * width + nx])
                        {
                            value = false;
                            break;
                        }
                    }
                }

                output[y * width + x] = value;
            }
        }

        return output;
    }

    /// <summary>
    /// Sorts a copy and indexes at round((n - 1) x fraction). For the 43264-value glyph window,
    /// 0.03 picks index 1298 and 0.97 picks index 41965.
    /// </summary>
    private static int PercentileFromValues(IReadOnlyList<int> values, double fraction)
    {
        var sorted = values.OrderBy(value => value).ToArray();
        var index = Math.Clamp((int)Math.Round((sorted.Length - 1) * fraction), 0, sorted.Length - 1);
        return sorted[index];
    }

    /// <summary>
    /// Computes the variance of the 4-neighbour Laplacian over the interior pixels. Sharper images
    /// give larger values. It is only reported in GlyphDiagnostic and does not affect matching.
    /// </summary>
    private static double CalculateFocusVariance(int[] gray, int side)
    {
        if (side < 3)
        {
            return 0d;
        }

        var sum = 0d;
        var squareSum = 0d;
        var count = 0;
        for (var y = 1; y < side - 1; y++)
        {
            for (var x = 1; x < side - 1; x++)
            {
                var laplacian =
                    4 * gray[y * side + x] -
                    gray[y * side + x - 1] - gray[y * side + x + 1] -
                    gray[(y - 1) * side + x] - gray[(y + 1) * side + x];
                sum += laplacian;
                squareSum += (double)laplacian * laplacian;
                count++;
            }
        }

        if (count == 0)
        {
            return 0d;
        }

        var mean = sum / count;
        // The result is floored at 0 because the mean-of-squares minus square-of-mean formula can
        // come out slightly negative from floating-point rounding.
        return Math.Max(0d, squareSum / count - Math.Pow(mean, 2d));
    }

    /// <summary>
    /// Turns rows of characters into a flat row-major mask, 35 cells for 7 rows of 5. Only '1'
    /// becomes true, and any other character is false.
    /// </summary>
    private static bool[] Pattern(params string[] rows) =>
        rows.SelectMany(row => row.Select(character => character == '1')).ToArray();
}
