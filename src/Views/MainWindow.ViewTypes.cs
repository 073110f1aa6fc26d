using Avalonia.Controls;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    private enum CaptureImageKind { Raw, Screen, Photo }

    private enum StaticFusionKind { None, Hdr, Edf }

    private enum StaticImageRenderSource { Frozen, Fusion }

    private enum ImageMenuCategory { Color, Gray, Edge, Map, Fx, Roi, Overlay, Pip, Qr, Text, Analyze }

    /// <summary>Hidden, Fixed and SmallSelect name the S→L magnifier too: it opens in S→L, locks and takes clicks there.</summary>
    private enum PipDisplayMode { SmallToLarge, LargeToSmall, Hidden = SmallToLarge, Fixed = SmallToLarge, SmallSelect = SmallToLarge }

    private enum MeasurementPointerUpdateKind { None, Preview, Edit }

    /// <summary>
    /// Off comes first: a VIX overlay value that does not parse restores as Off.
    /// </summary>
    private enum CalibrationOverlayMode { Off, Center, Scale, Grid, All }

    private enum AnnotationInputMode { None, Draw, TextPlacement }

    private enum AnalysisRoiInteraction { None, Move, ResizeTopLeft, ResizeTopRight, ResizeBottomLeft, ResizeBottomRight }

    private enum ComparePresentationBufferTarget { Camera, Static, Ui }

    private enum AipFeaturePage { None, Stabilize, Denoise, Hdr }

    private enum MultiFeaturePage { None, Compare, Edf }

    private static class SquareProjection
    {
        internal readonly record struct Circle(Avalonia.Point centre, double radius, bool dashed);
    }
}
