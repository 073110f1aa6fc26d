/*
 * Saves measurements and screen annotations to CSV or DXF files and reads them back. Points are
 * stored in a centre-origin, Y-up system that is optionally scaled to millimetres. Writers map
 * each pixel point through ToPersistent with the calibration scale, and readers reverse it through
 * FromPersistent with the scale found in the file. A round trip therefore lands on the same pixels
 * only if both calls get the same coordinateWidth and coordinateHeight. Both readers return the
 * imported measurements, the annotations, the scale (null for pixel files) and a count of skipped
 * rows or entities. A broken header throws InvalidDataException, while a bad row or entity is only
 * counted. In DXF the measurement tool travels as the layer name, so LayerFor and ToolFromLayer
 * must stay in step.
 */
using System.Globalization;
using System.IO;
using System.Text;
using PelveNex.Models;

namespace PelveNex.Services;

public static class MeasurementPersistenceService
{
    /// <summary>
    /// First line of version 4 files. ReadCsv accepts rows with annotation kinds and quoted fields
    /// only when this exact signature is present. Versions 3 and 2 are read with plain comma
    /// splitting and a two-column row prefix.
    /// </summary>
    private const string CsvSignature = "UM Viewer Measurement CSV,4";
    /// <summary>
    /// Used both as the CSV Kind column and as the string value in the DXF extended data that
    /// WriteDxf attaches.
    /// </summary>
    private const string DrawKind = "DRAW";
    private const string TextKind = "TEXT";
    /// <summary>
    /// ReadDxf recognises annotation entities by these layer names alone, so renaming them breaks
    /// reading files written before the change.
    /// </summary>
    private const string DrawLayer = "UMV_DRAW";
    private const string TextLayer = "UMV_TEXT";

    /// <summary>
    /// Measurements-only overload. It forwards an empty annotation list, so the file still uses the
    /// version 4 layout.
    /// </summary>
    public static void WriteCsv(
        string path,
        IReadOnlyList<MeasurementItem> measurements,
        double? millimetresPerPixel,
        double coordinateWidth,
        double coordinateHeight)
    {
        WriteCsv(path, measurements, [], millimetresPerPixel, coordinateWidth, coordinateHeight);
    }

    /// <summary>
    /// Writes four header lines, then one row per measurement, then one row per drawable
    /// annotation. Every data row starts with five columns (kind, point count, stroke width, font
    /// size, text), followed by X,Y pairs. Example: image 1000x800 at 0.1 mm per pixel turns point
    /// (600,300) into ((600-500)*0.1, (400-300)*0.1) = (10,10).
    /// </summary>
    public static void WriteCsv(
        string path,
        IReadOnlyList<MeasurementItem> measurements,
        IReadOnlyList<ScreenAnnotation> annotations,
        double? millimetresPerPixel,
        double coordinateWidth,
        double coordinateHeight)
    {
        ValidateCoordinateSize(coordinateWidth, coordinateHeight);

        // A null, non-finite or non-positive scale falls back to pixel output with factor 1 and an
        // empty ScaleMmPerPixel value. ReadCsv then returns a null scale for the file.
        var useMillimetres = IsValidScale(millimetresPerPixel);
        var outputScale = useMillimetres ? millimetresPerPixel!.Value : 1.0;
        var lines = new List<string>
        {
            CsvSignature,
            "Unit," + (useMillimetres ? "mm" : "px"),
            "ScaleMmPerPixel," + (useMillimetres ? Number(outputScale) : string.Empty),
            "Kind,PointCount,StrokeWidth,FontSize,Text,X1,Y1,X2,Y2,..."
        };

        // The kind column is the enum name. ReadCsv parses it back case-insensitively and rejects
        // None and ManualCalibration, so rows of those tools are counted as skipped on import.
        foreach (var measurement in measurements)
        {
            // The three empty columns keep measurement rows aligned with annotation rows, so
            // ReadCsv can start coordinates at index 5 for every version 4 row.
            var fields = new List<string>
            {
                measurement.Tool.ToString(),
                measurement.Points.Count.ToString(Invariant),
                string.Empty,
                string.Empty,
                string.Empty
            };
            foreach (var point in measurement.Points)
            {
                var persistent = ToPersistent(point, coordinateWidth, coordinateHeight, outputScale);
                fields.Add(Number(persistent.X));
                fields.Add(Number(persistent.Y));
            }

            lines.Add(CsvLine(fields));
        }

        foreach (var annotation in annotations)
        {
            switch (annotation)
            {
                // Strokes without points are not written. ReadCsv rejects a DRAW count below 1
                // anyway.
                case DrawScreenAnnotation draw when draw.Points.Count > 0:
                {
                    // The stroke width is written in screen units and is not multiplied by the
                    // output scale, unlike the points.
                    var fields = new List<string> { DrawKind, draw.Points.Count.ToString(Invariant), Number(draw.StrokeWidth), string.Empty, string.Empty };
                    foreach (var point in draw.Points)
                    {
                        var persistent = ToPersistent(point, coordinateWidth, coordinateHeight, outputScale);
                        fields.Add(Number(persistent.X));
                        fields.Add(Number(persistent.Y));
                    }
                    lines.Add(CsvLine(fields));
                    break;
                }
                // Blank text is dropped. EncodeAnnotationText keeps line breaks inside one
                // physical line, and CsvLine then quotes the field if it holds commas or quotes.
                case TextScreenAnnotation text when !string.IsNullOrWhiteSpace(text.Text):
                {
                    var persistent = ToPersistent(text.Anchor, coordinateWidth, coordinateHeight, outputScale);
                    // Text rows always have exactly seven fields and one point, which is what
                    // ReadCsv checks for TEXT.
                    lines.Add(CsvLine([
                        TextKind,
                        "1",
                        string.Empty,
                        Number(text.FontSize),
                        EncodeAnnotationText(text.Text),
                        Number(persistent.X),
                        Number(persistent.Y)
                    ]));
                    break;
                }
            }
        }

        // The BOM character is prepended by hand to an encoding that emits no preamble, so exactly
        // one BOM is written. ReadCsv strips it from the signature before comparing.
        File.WriteAllText(path, '\uFEFF' + string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>
    /// Checks the signature, unit and scale lines in order and throws on the first bad one. It then
    /// parses data rows from the fifth line onward, skipping the fourth (column header) line
    /// without checking it. Blank rows are ignored without being counted. Invalid rows increase the
    /// skipped count and do not stop the import.
    /// </summary>
    public static MeasurementFileData ReadCsv(string path, double coordinateWidth, double coordinateHeight)
    {
        ValidateCoordinateSize(coordinateWidth, coordinateHeight);

        var lines = File.ReadAllLines(path);
        // Fewer than four lines leaves no room for the signature, unit, scale and column-header
        // lines.
        if (lines.Length < 4)
        {
            throw new InvalidDataException("The file is not a UM Viewer measurement CSV.");
        }

        // Trimming the BOM character covers a file whose first line still carries it after
        // reading.
        var signature = lines[0].Trim().TrimStart('\uFEFF');
        // Only version 4 enables DRAW and TEXT rows and quote-aware parsing. Versions 3 and 2
        // share the older row layout.
        var hasAnnotations = string.Equals(signature, CsvSignature, StringComparison.Ordinal);
        if (!hasAnnotations &&
            !string.Equals(signature, "UM Viewer Measurement CSV,3", StringComparison.Ordinal) &&
            !string.Equals(signature, "UM Viewer Measurement CSV,2", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The CSV version is not supported.");
        }

        // The unit line must be exactly two fields, "Unit" and either "mm" or "px", with case
        // ignored.
        var unitFields = lines[1].Split(',', StringSplitOptions.TrimEntries);
        if (unitFields.Length != 2 ||
            !string.Equals(unitFields[0], "Unit", StringComparison.OrdinalIgnoreCase) ||
            (!string.Equals(unitFields[1], "mm", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(unitFields[1], "px", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The CSV unit metadata is missing.");
        }

        var usesMillimetres = string.Equals(unitFields[1], "mm", StringComparison.OrdinalIgnoreCase);
        // The scale line must have two fields even in pixel files, where the value is empty and is
        // never parsed.
        var scaleFields = lines[2].Split(',', StringSplitOptions.TrimEntries);
        if (scaleFields.Length != 2 ||
            !string.Equals(scaleFields[0], "ScaleMmPerPixel", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The CSV calibration metadata is missing.");
        }

        double? scale = null;
        if (usesMillimetres)
        {
            if (!TryPositiveNumber(scaleFields[1], out var parsedScale))
            {
                throw new InvalidDataException("The CSV calibration scale is invalid.");
            }

            scale = parsedScale;
        }

        // Pixel files use factor 1, so FromPersistent only undoes the centre shift and the Y flip.
        var inputScale = scale ?? 1.0;

        var imported = new List<MeasurementItem>();
        var importedAnnotations = new List<ScreenAnnotation>();
        var skipped = 0;
        // Data begins at index 4. Index 3 is the column-header line that WriteCsv emits.
        for (var lineIndex = 4; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // An unterminated quote makes ParseCsvLine throw, which aborts the whole import
            // instead of skipping the row.
            var fields = hasAnnotations ? ParseCsvLine(line) : line.Split(',', StringSplitOptions.TrimEntries);
            var kind = fields.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
            if (hasAnnotations && string.Equals(kind, DrawKind, StringComparison.OrdinalIgnoreCase))
            {
                // A DRAW row needs a count of at least 1, exactly 5 + 2*count fields and a
                // positive stroke width. A three-point stroke therefore needs 11 fields.
                if (!int.TryParse(fields.ElementAtOrDefault(1), NumberStyles.Integer, Invariant, out var count) ||
                    count < 1 ||
                    fields.Length != 5 + (count * 2) ||
                    !TryPositiveNumber(fields.ElementAtOrDefault(2), out var strokeWidth) ||
                    !TryParseCsvPoints(fields, 5, count, coordinateWidth, coordinateHeight, inputScale, out var points))
                {
                    skipped++;
                    continue;
                }

                importedAnnotations.Add(new DrawScreenAnnotation(points, strokeWidth));
                continue;
            }

            if (hasAnnotations && string.Equals(kind, TextKind, StringComparison.OrdinalIgnoreCase))
            {
                // Text is decoded before validation, so the blank check and the 200-character
                // limit apply to the decoded text. The font size must lie between 12 and 96
                // inclusive. Out-of-range sizes are rejected, not clamped.
                var text = DecodeAnnotationText(fields.ElementAtOrDefault(4) ?? string.Empty);
                if (!int.TryParse(fields.ElementAtOrDefault(1), NumberStyles.Integer, Invariant, out var count) ||
                    count != 1 ||
                    fields.Length != 7 ||
                    !TryPositiveNumber(fields.ElementAtOrDefault(3), out var fontSize) ||
                    fontSize is < 12 or > 96 ||
                    string.IsNullOrWhiteSpace(text) ||
                    text.Length > 200 ||
                    !TryParseCsvPoints(fields, 5, 1, coordinateWidth, coordinateHeight, inputScale, out var points))
                {
                    skipped++;
                    continue;
                }

                importedAnnotations.Add(new TextScreenAnnotation(points[0], text, fontSize));
                continue;
            }

            // Version 4 rows have five leading columns and older rows have two. A version 3
            // Distance row is 2 + 2*2 = 6 fields.
            var offset = hasAnnotations ? 5 : 2;
            // The tool must parse, its point count must suit the tool, and the field count must
            // match exactly, or the row is skipped.
            if (!TryParseMeasurementTool(kind, out var tool) ||
                !int.TryParse(fields.ElementAtOrDefault(1), NumberStyles.Integer, Invariant, out var pointCount) ||
                !IsValidPointCount(tool, pointCount) ||
                fields.Length != offset + (pointCount * 2) ||
                !TryParseCsvPoints(fields, offset, pointCount, coordinateWidth, coordinateHeight, inputScale, out var measurementPoints))
            {
                skipped++;
                continue;
            }

            imported.Add(new MeasurementItem(tool, measurementPoints, string.Empty));
        }

        return new MeasurementFileData(imported, importedAnnotations, scale, skipped);
    }

    public static void WriteDxf(
        string path,
        IReadOnlyList<MeasurementItem> measurements,
        double? millimetresPerPixel,
        double coordinateWidth,
        double coordinateHeight)
    {
        WriteDxf(path, measurements, [], millimetresPerPixel, coordinateWidth, coordinateHeight);
    }

    /// <summary>
    /// Writes a minimal ASCII DXF as alternating group-code and value lines. A HEADER section
    /// carries $INSUNITS (4 for millimetres, 0 for unitless) and 999 comment pairs recording the
    /// scale and the coordinate convention. An ENTITIES section then holds one entity per
    /// measurement and annotation. Measurement geometry is scaled by the calibration, and each
    /// measurement's layer name records its tool for ReadDxf.
    /// </summary>
    public static void WriteDxf(
        string path,
        IReadOnlyList<MeasurementItem> measurements,
        IReadOnlyList<ScreenAnnotation> annotations,
        double? millimetresPerPixel,
        double coordinateWidth,
        double coordinateHeight)
    {
        ValidateCoordinateSize(coordinateWidth, coordinateHeight);
        var useMillimetres = IsValidScale(millimetresPerPixel);
        var outputScale = useMillimetres ? millimetresPerPixel!.Value : 1.0;
        // Maps a pixel point to centre-origin, Y-up coordinates multiplied by the output scale.
        // Every written coordinate goes through it.
        var cadPoint = new Func<ImageCoordinate, ImageCoordinate>(point => ToPersistent(point, coordinateWidth, coordinateHeight, outputScale));
        // ReadDxf requires the UMVIEWER_SCALE_MM_PER_PIXEL comment whenever $INSUNITS is 4,
        // because it cannot map millimetres back to pixels without it.
        var lines = new List<string>
        {
            "0", "SECTION",
            "2", "HEADER",
            "9", "$INSUNITS",
            "70", useMillimetres ? "4" : "0",
            "999", "UMVIEWER_MEASUREMENT_DXF=2",
            "999", "UMVIEWER_ANNOTATIONS=DRAW,TEXT",
            "999", "UMVIEWER_SCALE_MM_PER_PIXEL=" + (useMillimetres ? Number(outputScale) : string.Empty),
            "999", "UMVIEWER_COORDINATES=CENTER_RIGHT_UP",
            "0", "ENDSEC",
            "0", "SECTION",
            "2", "ENTITIES"
        };

        // The cases index points directly, so each measurement must hold at least the number of
        // points IsValidPointCount expects for its tool.
        foreach (var measurement in measurements)
        {
            var points = measurement.Points;
            var layer = LayerFor(measurement.Tool);
            switch (measurement.Tool)
            {
                case MeasurementTool.Point:
                    AddDxfPoint(lines, layer, cadPoint(points[0]));
                    break;
                // Point 0 is the centre and point 1 lies on the rim. The pixel distance between
                // them times the scale gives the CAD radius.
                case MeasurementTool.Circle:
                    AddDxfCircle(lines, layer, cadPoint(points[0]), Distance(points[0], points[1]) * outputScale);
                    break;
                case MeasurementTool.ThreePointCircle:
                    // Collinear or coincident points have no circle, so they are written as an
                    // open three-vertex polyline on the same layer. ReadDxf maps that layer back
                    // to ThreePointCircle and accepts the three vertices.
                    if (TryCircleThroughThreePoints(points[0], points[1], points[2], out var circleCentre, out var circleRadius))
                    {
                        AddDxfCircle(lines, layer, cadPoint(circleCentre), circleRadius * outputScale);
                    }
                    else
                    {
                        AddDxfPolyline(lines, layer, points.Select(cadPoint).ToArray(), false);
                    }
                    break;
                case MeasurementTool.Arc:
                    // The circle is fitted in pixel space, but the angles are recomputed in CAD
                    // space because the Y flip reverses the direction of rotation.
                    if (TryArc(points[0], points[1], points[2], out var arcCentre, out var arcRadius, out _, out _))
                    {
                        var centre = cadPoint(arcCentre);
                        var first = cadPoint(points[0]);
                        var middle = cadPoint(points[1]);
                        var last = cadPoint(points[2]);
                        var start = DxfAngle(centre, first);
                        var middleAngle = DxfAngle(centre, middle);
                        var end = DxfAngle(centre, last);
                        // A DXF ARC always runs counterclockwise from code 50 to code 51. If the
                        // middle point is not on that path, swapping the ends selects the other
                        // arc, which does contain it. Example: start 0, end 90, middle 315 gives
                        // test 315 > span 90, so the ends swap to 90 and 0, with span 270 and test
                        // 225.
                        if (!IsOnCounterClockwiseArc(start, end, middleAngle))
                        {
                            (start, end) = (end, start);
                        }
                        AddDxfArc(lines, layer, centre, arcRadius * outputScale, start, end);
                    }
                    else
                    {
                        AddDxfPolyline(lines, layer, points.Select(cadPoint).ToArray(), false);
                    }
                    break;
                // A square is stored as two opposite corners and written as a closed four-vertex
                // polyline.
                case MeasurementTool.Square:
                    AddDxfPolyline(lines, layer, RectangleCorners(points[0], points[1]).Select(cadPoint).ToArray(), true);
                    break;
                case MeasurementTool.Polygon:
                    AddDxfPolyline(lines, layer, points.Select(cadPoint).ToArray(), true);
                    break;
                // Distance, Angle, Polyline, Curve and any other tool become open polylines
                // through their stored points. A curve is written as its control points.
                default:
                    AddDxfPolyline(lines, layer, points.Select(cadPoint).ToArray(), false);
                    break;
            }
        }

        foreach (var annotation in annotations)
        {
            switch (annotation)
            {
                // A one-point stroke has no segment, so it becomes a POINT on the draw layer that
                // carries its stroke width in extended data.
                case DrawScreenAnnotation draw when draw.Points.Count > 0:
                    var drawPoints = draw.Points.Select(cadPoint).ToArray();
                    if (drawPoints.Length == 1)
                    {
                        AddDxfDrawPoint(lines, drawPoints[0], draw.StrokeWidth);
                    }
                    else
                    {
                        // The stroke width is passed unscaled and lands in the polyline's extended
                        // data, where ReadDxf reads code 1040.
                        AddDxfPolyline(lines, DrawLayer, drawPoints, false, draw.StrokeWidth);
                    }
                    break;
                case TextScreenAnnotation text when !string.IsNullOrWhiteSpace(text.Text):
                    // The text height is the font size times the scale, so text keeps its size
                    // relative to the geometry. ReadDxf divides by the same scale.
                    AddDxfText(lines, cadPoint(text.Anchor), text.Text, text.FontSize * outputScale);
                    break;
            }
        }

        // Closes the ENTITIES section and ends the file.
        lines.AddRange(["0", "ENDSEC", "0", "EOF"]);
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    /// <summary>
    /// Reads all pairs, derives the scale from the header, then walks the pairs and dispatches on
    /// each code-0 entity name. Each handler finds the entity's end, which is the next code-0 pair,
    /// and moves index there, so the following entity is read next. Other code-0 pairs such as
    /// SECTION or ENDSEC advance by one. The local functions add and addPolyline share the result
    /// lists and the skipped counter.
    /// </summary>
    public static MeasurementFileData ReadDxf(string path, double coordinateWidth, double coordinateHeight)
    {
        ValidateCoordinateSize(coordinateWidth, coordinateHeight);
        var pairs = ReadDxfPairs(path);
        // A missing $INSUNITS counts as unitless. Only 4 switches to millimetre handling, so any
        // other unit is read as pixels with factor 1.
        var insUnits = ReadIntegerAfter(pairs, 9, "$INSUNITS", 70) ?? 0;
        // Takes the first matching 999 comment anywhere in the file and splits at the first '='
        // only.
        var scaleField = pairs
            .Where(pair => pair.Code == 999)
            .Select(pair => pair.Value)
            .FirstOrDefault(value => value.StartsWith("UMVIEWER_SCALE_MM_PER_PIXEL=", StringComparison.OrdinalIgnoreCase));
        var scaleText = scaleField?.Split('=', 2).ElementAtOrDefault(1);
        double? scale = null;
        // A millimetre file without a valid positive scale cannot be mapped back to pixels, so it
        // is rejected as a whole.
        if (insUnits == 4)
        {
            if (!TryPositiveNumber(scaleText, out var parsedScale))
            {
                throw new InvalidDataException("This millimetre DXF does not contain the UM Viewer calibration scale.");
            }

            scale = parsedScale;
        }

        var inputScale = scale ?? 1.0;
        var cadToInternal = new Func<ImageCoordinate, ImageCoordinate>(point => FromPersistent(point, coordinateWidth, coordinateHeight, inputScale));

        var imported = new List<MeasurementItem>();
        var importedAnnotations = new List<ScreenAnnotation>();
        var skipped = 0;
        var index = 0;
        while (index < pairs.Count)
        {
            var pair = pairs[index];
            if (pair.Code != 0)
            {
                index++;
                continue;
            }

            // Upper-casing lets lower-case entity names in the file match the cases below.
            var entity = pair.Value.ToUpperInvariant();
            switch (entity)
            {
                // A POINT on the draw layer becomes a one-point stroke, using the first positive
                // code 1040 in the entity or 2.5 by default. Otherwise only a layer that maps to
                // Point is accepted (MEAS_POINT, or generic MEAS for a POINT), and any other layer
                // is counted as skipped.
                case "POINT":
                    var pointEnd = FindNextEntity(pairs, index + 1);
                    if (TryReadEntityPoint(pairs, index + 1, pointEnd, out var pointLayer, out var point))
                    {
                        if (IsLayer(pointLayer, DrawLayer))
                        {
                            var drawStrokeWidth = ReadPositiveNumber(pairs, index + 1, pointEnd, 1040) ?? 2.5;
                            importedAnnotations.Add(new DrawScreenAnnotation(
                                [cadToInternal(point)],
                                drawStrokeWidth));
                        }
                        else if (ToolFromLayer(pointLayer, entity, false) is MeasurementTool.Point)
                        {
                            add(MeasurementTool.Point, [cadToInternal(point)]);
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                    else
                    {
                        skipped++;
                    }
                    index = pointEnd;
                    break;
                // Text on any layer other than the text layer is passed over without being counted
                // as skipped.
                case "MTEXT":
                case "TEXT":
                    var entityEnd = FindNextEntity(pairs, index + 1);
                    if (!IsLayer(ReadValue(pairs, index + 1, entityEnd, 8) ?? string.Empty, TextLayer))
                    {
                        index = entityEnd;
                        break;
                    }

                    // Codes 1 and 3 are joined in file order. DecodeDxfText turns \P into a line
                    // break and keeps the character after any other backslash.
                    var text = DecodeDxfText(ReadDxfText(pairs, index + 1, entityEnd));
                    if (TryReadXY(pairs, index + 1, entityEnd, out var anchor) &&
                        TryReadNumber(pairs, index + 1, entityEnd, 40, out var height) &&
                        height > 0 &&
                        !string.IsNullOrWhiteSpace(text))
                    {
                        // Heights are converted back to font sizes and clamped to 12..96 rather
                        // than rejected, unlike the CSV reader. Example: height 2.4 at 0.1 mm per
                        // pixel gives font size 24. Text beyond 200 characters is cut off.
                        var fontSize = Math.Clamp(height / inputScale, 12, 96);
                        importedAnnotations.Add(new TextScreenAnnotation(
                            cadToInternal(anchor),
                            text.Length <= 200 ? text : text[..200],
                            fontSize));
                    }
                    else
                    {
                        skipped++;
                    }
                    index = entityEnd;
                    break;
                // Every circle with a readable centre and a positive radius is imported. Its layer
                // only decides between ThreePointCircle and Circle, and unknown layers default to
                // Circle.
                case "CIRCLE":
                    var circleEnd = FindNextEntity(pairs, index + 1);
                    var circleLayer = ReadValue(pairs, index + 1, circleEnd, 8) ?? string.Empty;
                    if (TryReadXY(pairs, index + 1, circleEnd, out var centre) &&
                        TryReadNumber(pairs, index + 1, circleEnd, 40, out var radius) &&
                        radius > 0)
                    {
                        var circleTool = ToolFromLayer(circleLayer, entity, false) ?? MeasurementTool.Circle;
                        if (circleTool == MeasurementTool.ThreePointCircle)
                        {
                            // Three rim points at 0, 120 and 240 degrees are built in CAD space
                            // and then converted, giving the three points a ThreePointCircle
                            // needs.
                            add(circleTool, CircleControlPoints(centre, radius).Select(cadToInternal).ToArray());
                        }
                        else
                        {
                            // The rim point is offset along +X in CAD units, so after
                            // FromPersistent it lies radius/scale pixels from the centre.
                            add(MeasurementTool.Circle, [cadToInternal(centre), cadToInternal(new ImageCoordinate(centre.X + radius, centre.Y))]);
                        }
                    }
                    else
                    {
                        skipped++;
                    }
                    index = circleEnd;
                    break;
                // The layer of an ARC is not read, so every valid ARC becomes an Arc measurement.
                case "ARC":
                    var arcEnd = FindNextEntity(pairs, index + 1);
                    if (TryReadXY(pairs, index + 1, arcEnd, out var arcCentre) &&
                        TryReadNumber(pairs, index + 1, arcEnd, 40, out var arcRadius) &&
                        arcRadius > 0 &&
                        TryReadNumber(pairs, index + 1, arcEnd, 50, out var start) &&
                        TryReadNumber(pairs, index + 1, arcEnd, 51, out var end))
                    {
                        // DXF arcs run counterclockwise, so the sweep is end minus start
                        // normalised to [0,360). Example: start 350 and end 10 give a sweep of 20,
                        // a middle angle of 360 and an end point at 370, which lies on the same
                        // rim as 10.
                        var sweep = NormalizeDegrees(end - start);
                        var middleAngle = start + (sweep / 2);
                        var arcStart = CirclePoint(arcCentre, arcRadius, start);
                        var middle = CirclePoint(arcCentre, arcRadius, middleAngle);
                        var arcEndPoint = CirclePoint(arcCentre, arcRadius, start + sweep);
                        add(MeasurementTool.Arc, [cadToInternal(arcStart), cadToInternal(middle), cadToInternal(arcEndPoint)]);
                    }
                    else
                    {
                        skipped++;
                    }
                    index = arcEnd;
                    break;
                // A classic POLYLINE is a header entity followed by VERTEX entities and a SEQEND.
                // Bit 1 of code 70 marks it closed. Vertices without readable X and Y are dropped
                // silently. Any entity other than VERTEX or SEQEND ends the loop, with cursor left
                // on it so the main loop still processes it.
                case "POLYLINE":
                    var polylineEnd = FindNextEntity(pairs, index + 1);
                    var polylineLayer = ReadValue(pairs, index + 1, polylineEnd, 8) ?? string.Empty;
                    var closed = ((ReadInteger(pairs, index + 1, polylineEnd, 70) ?? 0) & 1) != 0;
                    var vertices = new List<ImageCoordinate>();
                    var cursor = polylineEnd;
                    while (cursor < pairs.Count && pairs[cursor].Code == 0)
                    {
                        var childEntity = pairs[cursor].Value.ToUpperInvariant();
                        if (childEntity == "SEQEND")
                        {
                            // Moves past SEQEND's own pairs, such as its layer, to the next
                            // entity.
                            cursor = FindNextEntity(pairs, cursor + 1);
                            break;
                        }
                        if (childEntity != "VERTEX")
                        {
                            break;
                        }

                        var childEnd = FindNextEntity(pairs, cursor + 1);
                        if (TryReadXY(pairs, cursor + 1, childEnd, out var vertex))
                        {
                            vertices.Add(vertex);
                        }
                        cursor = childEnd;
                    }

                    // The stroke width is read only from the header entity's pairs, which is where
                    // AddDxfPolyline puts the extended data.
                    addPolyline(polylineLayer, closed, vertices, ReadPositiveNumber(pairs, index + 1, polylineEnd, 1040));
                    index = cursor;
                    break;
                // A lightweight polyline keeps every vertex as repeated 10/20 pairs inside one
                // entity, so one range scan covers it.
                case "LWPOLYLINE":
                    var lwPolylineEnd = FindNextEntity(pairs, index + 1);
                    var lwLayer = ReadValue(pairs, index + 1, lwPolylineEnd, 8) ?? string.Empty;
                    var lwFlags = ReadInteger(pairs, index + 1, lwPolylineEnd, 70) ?? 0;
                    addPolyline(
                        lwLayer,
                        (lwFlags & 1) != 0,
                        ReadLightweightVertices(pairs, index + 1, lwPolylineEnd),
                        ReadPositiveNumber(pairs, index + 1, lwPolylineEnd, 1040));
                    index = lwPolylineEnd;
                    break;
                default:
                    index++;
                    break;
            }
        }

        return new MeasurementFileData(imported, importedAnnotations, scale, skipped);

        // Rejects a point count the tool does not allow and any non-finite coordinate, counting
        // the entity as skipped. The points are copied into a new collection for the measurement.
        void add(MeasurementTool tool, IReadOnlyList<ImageCoordinate> points)
        {
            if (!IsValidPointCount(tool, points.Count) || points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            {
                skipped++;
                return;
            }

            imported.Add(new MeasurementItem(tool, [.. points], string.Empty));
        }

        // Vertices on the draw layer become a stroke with any vertex count of at least 1, with
        // width 2.5 when none is stored. Other layers map to a tool through ToolFromLayer. The
        // entity is always passed as POLYLINE, so a generic MEAS layer works for both polyline
        // kinds. Unknown layers fall back to Polygon or Polyline by the closed flag.
        void addPolyline(string layer, bool closed, IReadOnlyList<ImageCoordinate> vertices, double? annotationStrokeWidth)
        {
            var converted = vertices.Select(cadToInternal).ToArray();
            if (IsLayer(layer, DrawLayer))
            {
                if (converted.Length == 0)
                {
                    skipped++;
                    return;
                }

                importedAnnotations.Add(new DrawScreenAnnotation(converted, annotationStrokeWidth ?? 2.5));
                return;
            }

            var tool = ToolFromLayer(layer, "POLYLINE", closed) ?? (closed ? MeasurementTool.Polygon : MeasurementTool.Polyline);
            // Square corners are reduced to their bounding box, top-left then bottom-right in
            // pixel space. Example: corners (10,20),(50,20),(50,60),(10,60) become (10,20) and
            // (50,60).
            if (tool == MeasurementTool.Square && converted.Length >= 2)
            {
                var left = converted.Min(p => p.X);
                var right = converted.Max(p => p.X);
                var top = converted.Min(p => p.Y);
                var bottom = converted.Max(p => p.Y);
                add(tool, [new ImageCoordinate(left, top), new ImageCoordinate(right, bottom)]);
                return;
            }

            add(tool, converted);
        }
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text. Values the enum does not define pass here but fail
    /// IsValidPointCount's default arm.
    /// </summary>
    private static bool TryParseMeasurementTool(string value, out MeasurementTool tool)
    {
        if (Enum.TryParse(value, true, out tool) &&
            tool is not (MeasurementTool.None or MeasurementTool.ManualCalibration))
        {
            return true;
        }

        tool = MeasurementTool.None;
        return false;
    }

    /// <summary>
    /// Fields are indexed directly, so the caller must first check that fields has exactly offset +
    /// 2*pointCount entries. On any unparsable or non-finite value the result is an empty array and
    /// false.
    /// </summary>
    private static bool TryParseCsvPoints(
        IReadOnlyList<string> fields,
        int offset,
        int pointCount,
        double coordinateWidth,
        double coordinateHeight,
        double inputScale,
        out ImageCoordinate[] points)
    {
        points = new ImageCoordinate[pointCount];
        for (var index = 0; index < pointCount; index++)
        {
            if (!double.TryParse(fields[offset + (index * 2)], NumberStyles.Float, Invariant, out var x) ||
                !double.TryParse(fields[offset + (index * 2) + 1], NumberStyles.Float, Invariant, out var y) ||
                !double.IsFinite(x) ||
                !double.IsFinite(y))
            {
                points = [];
                return false;
            }

            points[index] = FromPersistent(new ImageCoordinate(x, y), coordinateWidth, coordinateHeight, inputScale);
        }

        return true;
    }

    private static string CsvLine(IEnumerable<string> fields) =>
        string.Join(',', fields.Select(EscapeCsvField));

    /// <summary>
    /// Quotes a field only when it contains a comma, quote or line break, and doubles embedded
    /// quotes. ParseCsvLine undoes this.
    /// </summary>
    private static string EscapeCsvField(string value)
    {
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// A quote toggles quoted mode, a doubled quote inside quotes yields one literal quote, and
    /// commas split fields only outside quotes. Each field is trimmed after assembly, so spaces at
    /// the ends of a quoted value are lost. Example: a,"b,""c""",d gives a, b,"c" and d.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (character == ',' && !quoted)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }

        if (quoted)
        {
            throw new InvalidDataException("The CSV contains an unterminated quoted field.");
        }

        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }

    /// <summary>
    /// Backslashes are doubled first so the \n escapes added afterwards are not doubled too. Every
    /// line-break style becomes one \n escape. Example: text a\b, a line break, then c becomes
    /// a\\b\nc.
    /// </summary>
    private static string EncodeAnnotationText(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>
    /// Backslash-n becomes a line break and a backslash before any other character keeps only that
    /// character. A lone trailing backslash is kept as is.
    /// </summary>
    private static string DecodeAnnotationText(string text)
    {
        var decoded = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '\\' && index + 1 < text.Length)
            {
                var next = text[++index];
                decoded.Append(next == 'n' ? '\n' : next);
            }
            else
            {
                decoded.Append(character);
            }
        }

        return decoded.ToString();
    }

    /// <summary>
    /// Each tool's allowed point count, shared by both readers. Undefined or excluded tools fall to
    /// false.
    /// </summary>
    private static bool IsValidPointCount(MeasurementTool tool, int count) => tool switch
    {
        MeasurementTool.Point => count == 1,
        MeasurementTool.Distance or MeasurementTool.Circle or MeasurementTool.Square => count == 2,
        MeasurementTool.Angle or MeasurementTool.ThreePointCircle or MeasurementTool.Arc => count == 3,
        MeasurementTool.Polygon => count >= 3,
        MeasurementTool.Polyline => count >= 2,
        MeasurementTool.Curve => count >= 3,
        _ => false
    };

    /// <summary>
    /// Moves the origin to the image centre, flips Y to point up and multiplies by the scale.
    /// Example: image 1000x800 at scale 0.5 maps (700,100) to (100,150).
    /// </summary>
    private static ImageCoordinate ToPersistent(ImageCoordinate point, double width, double height, double scale) =>
        new((point.X - (width / 2.0)) * scale, ((height / 2.0) - point.Y) * scale);

    /// <summary>
    /// Exact inverse of ToPersistent. Example: (100,150) at scale 0.5 on 1000x800 gives (200+500,
    /// 400-300) = (700,100).
    /// </summary>
    private static ImageCoordinate FromPersistent(ImageCoordinate point, double width, double height, double scale) =>
        new((point.X / scale) + (width / 2.0), (height / 2.0) - (point.Y / scale));

    /// <summary>
    /// Layer names written per tool. ToolFromLayer must map each name back to the same tool.
    /// </summary>
    private static string LayerFor(MeasurementTool tool) => tool switch
    {
        MeasurementTool.Point => "MEAS_POINT",
        MeasurementTool.Distance => "MEAS_DISTANCE",
        MeasurementTool.Angle => "MEAS_ANGLE",
        MeasurementTool.Circle => "MEAS_CIRCLE",
        MeasurementTool.Square => "MEAS_SQUARE",
        MeasurementTool.ThreePointCircle => "MEAS_3P_CIRCLE",
        MeasurementTool.Arc => "MEAS_ARC",
        MeasurementTool.Polygon => "MEAS_POLYGON",
        MeasurementTool.Polyline => "MEAS_POLYLINE",
        MeasurementTool.Curve => "MEAS_CURVE",
        _ => "MEAS"
    };

    /// <summary>
    /// Layer names are trimmed and compared without case. The generic MEAS layer is resolved by
    /// entity type and closed flag, and unknown layers give null so callers choose their own
    /// default.
    /// </summary>
    private static MeasurementTool? ToolFromLayer(string layer, string entity, bool closed)
    {
        return layer.Trim().ToUpperInvariant() switch
        {
            "MEAS_POINT" => MeasurementTool.Point,
            "MEAS_DISTANCE" => MeasurementTool.Distance,
            "MEAS_ANGLE" => MeasurementTool.Angle,
            "MEAS_CIRCLE" => MeasurementTool.Circle,
            "MEAS_SQUARE" => MeasurementTool.Square,
            "MEAS_3P_CIRCLE" or "MEAS_THREEPOINTCIRCLE" => MeasurementTool.ThreePointCircle,
            "MEAS_ARC" => MeasurementTool.Arc,
            "MEAS_POLYGON" => MeasurementTool.Polygon,
            "MEAS_POLYLINE" => MeasurementTool.Polyline,
            "MEAS_CURVE" => MeasurementTool.Curve,
            "MEAS" when entity == "POINT" => MeasurementTool.Point,
            "MEAS" when entity == "CIRCLE" => MeasurementTool.Circle,
            "MEAS" when entity == "ARC" => MeasurementTool.Arc,
            "MEAS" when entity is "POLYLINE" or "LWPOLYLINE" => closed ? MeasurementTool.Polygon : MeasurementTool.Polyline,
            _ => null
        };
    }

    /// <summary>
    /// Codes 10, 20 and 30 are X, Y and Z, and code 8 is the layer. Z is always 0.
    /// </summary>
    private static void AddDxfPoint(List<string> lines, string layer, ImageCoordinate point)
    {
        lines.AddRange([
            "0", "POINT",
            "8", layer,
            "10", Number(point.X),
            "20", Number(point.Y),
            "30", "0"
        ]);
    }

    private static void AddDxfCircle(List<string> lines, string layer, ImageCoordinate centre, double radius)
    {
        lines.AddRange([
            "0", "CIRCLE",
            "8", layer,
            "10", Number(centre.X),
            "20", Number(centre.Y),
            "30", "0",
            "40", Number(radius)
        ]);
    }

    /// <summary>
    /// Angles are in degrees under codes 50 and 51, measured counterclockwise from +X in CAD space.
    /// </summary>
    private static void AddDxfArc(List<string> lines, string layer, ImageCoordinate centre, double radius, double startDegrees, double endDegrees)
    {
        lines.AddRange([
            "0", "ARC",
            "8", layer,
            "10", Number(centre.X),
            "20", Number(centre.Y),
            "30", "0",
            "40", Number(radius),
            "50", Number(startDegrees),
            "51", Number(endDegrees)
        ]);
    }

    /// <summary>
    /// Code 66 with value 1 announces that VERTEX entities follow. When a stroke width is given it
    /// is attached as extended data (1001 application name, 1000 kind, 1040 real), and ReadDxf
    /// reads back only the 1040 value.
    /// </summary>
    private static void AddDxfPolyline(
        List<string> lines,
        string layer,
        IReadOnlyList<ImageCoordinate> points,
        bool closed,
        double? annotationStrokeWidth = null)
    {
        lines.AddRange([
            "0", "POLYLINE",
            "8", layer,
            "66", "1",
            "70", closed ? "1" : "0"
        ]);
        if (annotationStrokeWidth is { } strokeWidth)
        {
            lines.AddRange([
                "1001", "UMVIEWER",
                "1000", DrawKind,
                "1040", Number(strokeWidth)
            ]);
        }
        foreach (var point in points)
        {
            lines.AddRange([
                "0", "VERTEX",
                "8", layer,
                "10", Number(point.X),
                "20", Number(point.Y),
                "30", "0"
            ]);
        }

        // SEQEND closes the vertex list. ReadDxf steps past it after collecting the vertices.
        lines.AddRange(["0", "SEQEND", "8", layer]);
    }

    private static void AddDxfDrawPoint(
        List<string> lines,
        ImageCoordinate point,
        double strokeWidth)
    {
        lines.AddRange([
            "0", "POINT",
            "8", DrawLayer,
            "10", Number(point.X),
            "20", Number(point.Y),
            "30", "0",
            "1001", "UMVIEWER",
            "1000", DrawKind,
            "1040", Number(strokeWidth)
        ]);
    }

    /// <summary>
    /// Writes an MTEXT with attachment point 1 on the text layer. The whole text goes in one code 1
    /// value, escaped by EncodeDxfText.
    /// </summary>
    private static void AddDxfText(
        List<string> lines,
        ImageCoordinate anchor,
        string text,
        double textHeight)
    {
        lines.AddRange([
            "0", "MTEXT",
            "8", TextLayer,
            "10", Number(anchor.X),
            "20", Number(anchor.Y),
            "30", "0",
            "40", Number(textHeight),
            "71", "1",
            "1", EncodeDxfText(text),
            "1001", "UMVIEWER",
            "1000", TextKind
        ]);
    }

    private readonly record struct DxfPair(int Code, string Value);

    /// <summary>
    /// Every group code needs a value line, so an odd line count or fewer than two lines is
    /// rejected. The error reports the 1-based line of the bad code.
    /// </summary>
    private static List<DxfPair> ReadDxfPairs(string path)
    {
        var lines = File.ReadAllLines(path);
        if (lines.Length < 2 || lines.Length % 2 != 0)
        {
            throw new InvalidDataException("The DXF group-code structure is invalid.");
        }

        var pairs = new List<DxfPair>(lines.Length / 2);
        for (var index = 0; index < lines.Length; index += 2)
        {
            if (!int.TryParse(lines[index].Trim(), NumberStyles.Integer, Invariant, out var code))
            {
                throw new InvalidDataException($"Invalid DXF group code on line {index + 1}.");
            }

            pairs.Add(new DxfPair(code, lines[index + 1].Trim()));
        }

        return pairs;
    }

    /// <summary>
    /// Returns the index of the next code-0 pair, or pairs.Count if there is none. Callers use it
    /// as an exclusive end.
    /// </summary>
    private static int FindNextEntity(IReadOnlyList<DxfPair> pairs, int start)
    {
        for (var index = start; index < pairs.Count; index++)
        {
            if (pairs[index].Code == 0)
            {
                return index;
            }
        }
        return pairs.Count;
    }

    /// <summary>
    /// Returns the first value with the code inside [start, end), or null if there is none.
    /// </summary>
    private static string? ReadValue(IReadOnlyList<DxfPair> pairs, int start, int end, int code)
    {
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code == code)
            {
                return pairs[index].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// A missing code yields null, which fails to parse, so absent and malformed values both return
    /// false.
    /// </summary>
    private static bool TryReadNumber(IReadOnlyList<DxfPair> pairs, int start, int end, int code, out double value) =>
        double.TryParse(ReadValue(pairs, start, end, code), NumberStyles.Float, Invariant, out value) && double.IsFinite(value);

    /// <summary>
    /// Gives null for missing, non-finite or non-positive values, so callers can use ?? for a
    /// default.
    /// </summary>
    private static double? ReadPositiveNumber(IReadOnlyList<DxfPair> pairs, int start, int end, int code) =>
        TryReadNumber(pairs, start, end, code, out var value) && value > 0 ? value : null;

    /// <summary>
    /// Joins codes 1 and 3 in file order.
    /// </summary>
    private static string ReadDxfText(IReadOnlyList<DxfPair> pairs, int start, int end)
    {
        var text = new StringBuilder();
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code is 1 or 3)
            {
                text.Append(pairs[index].Value);
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Backslashes are escaped first so later escapes stay intact. Braces are escaped, and every
    /// line-break style becomes \P.
    /// </summary>
    private static string EncodeDxfText(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("{", "\\{", StringComparison.Ordinal)
            .Replace("}", "\\}", StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\n", "\\P", StringComparison.Ordinal);

    /// <summary>
    /// \P becomes a line break, and a backslash before any other character keeps only that
    /// character, reversing EncodeDxfText.
    /// </summary>
    private static string DecodeDxfText(string text)
    {
        var decoded = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '\\' && index + 1 < text.Length)
            {
                var next = text[++index];
                decoded.Append(next == 'P' ? '\n' : next);
            }
            else
            {
                decoded.Append(character);
            }
        }

        return decoded.ToString();
    }

    private static bool IsLayer(string layer, string expected) =>
        string.Equals(layer.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the first code 10 and the first code 20 in the range, and both must parse as finite
    /// numbers.
    /// </summary>
    private static bool TryReadXY(IReadOnlyList<DxfPair> pairs, int start, int end, out ImageCoordinate point)
    {
        if (TryReadNumber(pairs, start, end, 10, out var x) && TryReadNumber(pairs, start, end, 20, out var y))
        {
            point = new ImageCoordinate(x, y);
            return true;
        }
        point = default;
        return false;
    }

    private static bool TryReadEntityPoint(IReadOnlyList<DxfPair> pairs, int start, int end, out string layer, out ImageCoordinate point)
    {
        layer = ReadValue(pairs, start, end, 8) ?? string.Empty;
        return TryReadXY(pairs, start, end, out point);
    }

    private static int? ReadInteger(IReadOnlyList<DxfPair> pairs, int start, int end, int code) =>
        int.TryParse(ReadValue(pairs, start, end, code), NumberStyles.Integer, Invariant, out var value) ? value : null;

    /// <summary>
    /// Finds a marker pair that is immediately followed by a pair with the value code, such as
    /// $INSUNITS then 70. Returns null if there is none or it does not parse.
    /// </summary>
    private static int? ReadIntegerAfter(IReadOnlyList<DxfPair> pairs, int markerCode, string markerValue, int valueCode)
    {
        for (var index = 0; index + 1 < pairs.Count; index++)
        {
            if (pairs[index].Code == markerCode &&
                string.Equals(pairs[index].Value, markerValue, StringComparison.OrdinalIgnoreCase) &&
                pairs[index + 1].Code == valueCode &&
                int.TryParse(pairs[index + 1].Value, NumberStyles.Integer, Invariant, out var value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Pairs each code 10 with the next code 20 before another code 10. A 10 without a matching 20,
    /// or an unparsable 10, adds no vertex.
    /// </summary>
    private static IReadOnlyList<ImageCoordinate> ReadLightweightVertices(IReadOnlyList<DxfPair> pairs, int start, int end)
    {
        var vertices = new List<ImageCoordinate>();
        for (var index = start; index < end; index++)
        {
            if (pairs[index].Code != 10 ||
                !double.TryParse(pairs[index].Value, NumberStyles.Float, Invariant, out var x))
            {
                continue;
            }

            for (var yIndex = index + 1; yIndex < end; yIndex++)
            {
                if (pairs[yIndex].Code == 10)
                {
                    break;
                }
                if (pairs[yIndex].Code == 20 &&
                    double.TryParse(pairs[yIndex].Value, NumberStyles.Float, Invariant, out var y))
                {
                    vertices.Add(new ImageCoordinate(x, y));
                    break;
                }
            }
        }
        return vertices;
    }

    /// <summary>
    /// Corners in order around the rectangle, starting and ending next to the first point, so a
    /// closed polyline draws its outline.
    /// </summary>
    private static IReadOnlyList<ImageCoordinate> RectangleCorners(ImageCoordinate first, ImageCoordinate opposite) =>
        [
            first,
            new(opposite.X, first.Y),
            opposite,
            new(first.X, opposite.Y)
        ];

    private static IReadOnlyList<ImageCoordinate> CircleControlPoints(ImageCoordinate centre, double radius) =>
        [
            CirclePoint(centre, radius, 0),
            CirclePoint(centre, radius, 120),
            CirclePoint(centre, radius, 240)
        ];

    /// <summary>
    /// Degrees run from +X towards +Y in whatever system the centre is given in. ReadDxf calls it
    /// in CAD space.
    /// </summary>
    private static ImageCoordinate CirclePoint(ImageCoordinate centre, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        return new(
            centre.X + (radius * Math.Cos(radians)),
            centre.Y + (radius * Math.Sin(radians)));
    }

    private static double Distance(ImageCoordinate first, ImageCoordinate second)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Circumcentre formula. The denominator is twice the cross product of the three points, and it
    /// is near zero when they are collinear or coincident. Example: (0,0),(2,0),(0,2) give
    /// denominator 8, centre (8/8, 8/8) = (1,1) and radius sqrt(2).
    /// </summary>
    private static bool TryCircleThroughThreePoints(
        ImageCoordinate first,
        ImageCoordinate second,
        ImageCoordinate third,
        out ImageCoordinate centre,
        out double radius)
    {
        var denominator = 2 * ((first.X * (second.Y - third.Y)) +
                               (second.X * (third.Y - first.Y)) +
                               (third.X * (first.Y - second.Y)));
        if (!double.IsFinite(denominator) || Math.Abs(denominator) < 0.000001)
        {
            centre = default;
            radius = 0;
            return false;
        }

        var firstSquared = (first.X * first.X) + (first.Y * first.Y);
        var secondSquared = (second.X * second.X) + (second.Y * second.Y);
        var thirdSquared = (third.X * third.X) + (third.Y * third.Y);
        centre = new(
            ((firstSquared * (second.Y - third.Y)) +
             (secondSquared * (third.Y - first.Y)) +
             (thirdSquared * (first.Y - second.Y))) / denominator,
            ((firstSquared * (third.X - second.X)) +
             (secondSquared * (first.X - third.X)) +
             (thirdSquared * (second.X - first.X))) / denominator);
        radius = Distance(centre, first);
        return double.IsFinite(radius) && radius > 0.000001;
    }

    /// <summary>
    /// Chooses the sweep sign so the middle point lies between start and end. A positive sweep
    /// follows increasing atan2 angle and a negative one goes the other way. Example: start at 0
    /// and end at pi with the middle at pi/2 gives sweep pi, but with the middle at 3pi/2 it gives
    /// pi - 2pi = -pi.
    /// </summary>
    private static bool TryArc(
        ImageCoordinate start,
        ImageCoordinate middle,
        ImageCoordinate end,
        out ImageCoordinate centre,
        out double radius,
        out double startAngle,
        out double sweep)
    {
        if (!TryCircleThroughThreePoints(start, middle, end, out centre, out radius))
        {
            startAngle = sweep = 0;
            return false;
        }

        startAngle = Math.Atan2(start.Y - centre.Y, start.X - centre.X);
        var middleSweep = NormalizeRadians(Math.Atan2(middle.Y - centre.Y, middle.X - centre.X) - startAngle);
        var endSweep = NormalizeRadians(Math.Atan2(end.Y - centre.Y, end.X - centre.X) - startAngle);
        sweep = middleSweep <= endSweep + 0.000001 ? endSweep : endSweep - (Math.PI * 2);
        return Math.Abs(sweep) > 0.000001;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative remainders get one full turn added to land
    /// in [0, 2pi).
    /// </summary>
    private static double NormalizeRadians(double radians)
    {
        var full = Math.PI * 2;
        var normalized = radians % full;
        return normalized < 0 ? normalized + full : normalized;
    }

    /// <summary>
    /// Angle from the centre to the point in degrees, in [0,360).
    /// </summary>
    private static double DxfAngle(ImageCoordinate centre, ImageCoordinate point) =>
        NormalizeDegrees(Math.Atan2(point.Y - centre.Y, point.X - centre.X) * 180.0 / Math.PI);

    /// <summary>
    /// True when test lies within the counterclockwise span from start to end, with both measured
    /// relative to start. The endpoints count as inside.
    /// </summary>
    private static bool IsOnCounterClockwiseArc(double startDegrees, double endDegrees, double testDegrees)
    {
        var span = NormalizeDegrees(endDegrees - startDegrees);
        var test = NormalizeDegrees(testDegrees - startDegrees);
        return test <= span;
    }

    /// <summary>
    /// Maps any angle into [0,360). Example: -90 gives 270 and 450 gives 90.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        var normalized = degrees % 360.0;
        return normalized < 0 ? normalized + 360.0 : normalized;
    }

    /// <summary>
    /// Shared by both readers for scales, widths and font sizes. Null text fails to parse.
    /// </summary>
    private static bool TryPositiveNumber(string? text, out double value) =>
        double.TryParse(text, NumberStyles.Float, Invariant, out value) && double.IsFinite(value) && value > 0;

    private static bool IsValidScale(double? value) => value is { } v && double.IsFinite(v) && v > 0;
    /// <summary>
    /// Both mapping directions divide the size in half, so a missing or non-positive image size
    /// would move every point. It throws before any file work.
    /// </summary>
    private static void ValidateCoordinateSize(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("The measurement image size is unavailable.");
        }
    }

    /// <summary>
    /// Invariant format with up to 15 decimals and no trailing zeros. The dot separator matters
    /// because commas separate CSV fields.
    /// </summary>
    private static string Number(double value) => value.ToString("0.###############", Invariant);

    /// <summary>
    /// All formatting and parsing use this culture, so files read the same regardless of the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
}
