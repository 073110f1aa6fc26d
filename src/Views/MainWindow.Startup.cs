/*
 * Builds the main window, runs a two-step startup, and handles the freeze button. The constructor
 * wires controls, cursors, timers, motor buttons and camera events. When the window opens,
 * OnWindowOpened shows a modal panel with an elapsed-time clock. It first runs the serial
 * controller scan and only then starts the camera, so camera selection can depend on whether a
 * verified microscope was found. OnFreezeClick decides whether a press closes loaded media,
 * resumes live view, or freezes. FreezeCurrentImageAsync first freezes a copy of the preview
 * frame. It can then stop every camera and replace that copy with a full-resolution still, and it
 * falls back to the preview copy if the capture fails. Frame data is shared with camera code under
 * _cameraQueueGate and _cameraFrameLock. _freezeCaptureInProgress and _cameraOperationInProgress
 * block a second operation while one is awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Diagnostics;
using System.Text.Json;
using PelveNex.Models;
using PelveNex.Services;
using System.Threading.Channels;
using MatrixTransform = Avalonia.Media.MatrixTransform;
using AvaloniaPoint = Avalonia.Point;

namespace PelveNex.Views;

/// <summary>V0.65 UVC acquisition, native still, video, image rendering and camera preview support.</summary>
public partial class MainWindow : Window
{
    private readonly object _aipStateGate = new();
    private readonly TemporalDenoiseService _temporalDenoise = new();
    private readonly StabilizationService _stabilization = new();
    private DenoiseSettings _denoiseSettings = DenoiseSettings.For(DenoiseStrength.Standard, 4);
    private StabilizationSettings _stabilizationSettings = StabilizationSettings.For(StabilizationPreset.Standard);
    private readonly byte[][] _hdrFrames = new byte[3][];
    private readonly List<byte[]> _edfFrames = [];
    private int _edfAutomaticFrameCount = 5;
    private readonly List<ScreenAnnotation> _screenAnnotations = [];
    private double _pendingAnnotationFontSize = 24;
    /// <summary>
    /// The ROI fraction fields start at their defaults and may later be replaced by the clamped
    /// values restored from saved measurement state.
    /// </summary>
    private double _autoLineRoiFraction = DefaultAutoLineRoiFraction;
    /// <summary>
    /// The two-edge fraction starts from the line default, matching the fallback used for state
    /// with an older schema.
    /// </summary>
    private double _autoTwoEdgeRoiFraction = DefaultAutoLineRoiFraction;
    private double _autoCircleRoiFraction = DefaultAutoCircleRoiFraction;
    private double _autoTwoCircleRoiFraction = DefaultAutoCircleRoiFraction;
    private double _autoRectangleRoiFraction = DefaultAutoRectangleRoiFraction;
    private double _autoShapeRoiFraction = DefaultAutoShapeRoiFraction;
    /// <summary>
    /// Icon lookups ignore case, so keys that differ only in letter case share one cache entry.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> _actionIconCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly UmSerialService _serial = new();
    private readonly UvcCameraService _camera = new();
    private readonly RpiCameraService _rpiCamera = new();
    private readonly PerformanceAnalyzerService _performanceAnalyzer = new();
    private readonly ImageProcessingService _imageProcessing = new();
    /// <summary>
    /// The frozen still has its own processing instance, separate from the live-preview
    /// _imageProcessing, so processing a still does not share that instance with live frames.
    /// </summary>
    private readonly ImageProcessingService _frozenImageProcessing = new();
    /// <summary>
    /// _cameraFrameLock guards the frozen frame, its size and the processing settings.
    /// _cameraQueueGate below guards the latest display frame.
    /// </summary>
    private readonly object _cameraFrameLock = new();
    private readonly object _cameraQueueGate = new();
    private byte _binaryThreshold = 128;
    private double _gammaLevel = 1.0;
    private readonly Stopwatch _cameraStatisticsClock = Stopwatch.StartNew();
    private readonly Queue<string> _cameraDiagnosticLines = new();
    /// <summary>Cancels retained UI delays and animations while this top-level window is still open.</summary>
    private readonly CancellationTokenSource _windowLifetimeCancellation = new();
    private readonly List<MeasurementItem> _measurements = [];
    /// <summary>
    /// Every pending-point tool gets an empty list up front, so indexing with any of these tools
    /// finds a list instead of a missing key.
    /// </summary>
    private readonly Dictionary<MeasurementTool, List<ImageCoordinate>> _pendingMeasurementPoints = new()
    {
        [MeasurementTool.ManualCalibration] = [],
        [MeasurementTool.Point] = [],
        [MeasurementTool.Distance] = [],
        [MeasurementTool.Angle] = [],
        [MeasurementTool.Circle] = [],
        [MeasurementTool.Square] = [],
        [MeasurementTool.ThreePointCircle] = [],
        [MeasurementTool.Arc] = [],
        [MeasurementTool.Polygon] = [],
        [MeasurementTool.Polyline] = [],
        [MeasurementTool.Curve] = []
    };
    private double _digitalZoom = 1;
    private double _imageScale = 1;
    private RecordingOverlaySnapshot _recordingOverlaySnapshot = RecordingOverlaySnapshot.Empty;
    private readonly VideoRecordingService _videoRecorder = new();
    private readonly LoadedMediaService _loadedMediaService = new();
    /// <summary>
    /// Starts at -1, which is below any real playback second.
    /// </summary>
    private int _loadedMediaLastDisplayedSecond = -1;
    private readonly ImageProcessingService _loadedMediaImageProcessing = new();
    private readonly object _compareStateGate = new();
    private readonly object _compareLiveFrameGate = new();
    private ComparePresentationMode _compareViewMode = ComparePresentationMode.Live;
    private double _compareReferenceOpacity = 0.5;
    private bool _compareLiveOnLeft = true;
    private string _fullRangeAfStagePhase = "IDLE";
    private readonly object _fullRangeAfFocusFrameGate = new();
    private ImageMenuCategory _imageMenuCategory = ImageMenuCategory.Color;
    private double _viewRoiCenterX = 0.5;
    private double _viewRoiCenterY = 0.5;
    private int _pipMagnificationIndex = 1;
    private double _pipSourceX = 0.5;
    private double _pipSourceY = 0.5;
    private int _fieldColumns = 7;
    private int _fieldRows = 5;
    private readonly object _analysisComputationGate = new();
    private readonly object _liveAnalysisFrameGate = new();
    /// <summary>
    /// The analysis source generation starts at 1.
    /// </summary>
    private long _analysisSourceGeneration = 1;
    private readonly Queue<double> _focusScoreHistory = new();
    private NormalizedAnalysisRoi _histogramAnalysisRoi = new(0.10, 0.16, 0, 0);
    private NormalizedAnalysisRoi _focusAnalysisRoi = new(0.25, 0.25, 0, 0);
    private NormalizedAnalysisRoi _colorAnalysisRoi = new(0.40, 0.34, 0, 0);
    private readonly ImageProcessingService _staticRenderImageProcessing = new();

    private string _vixReturnWorkspace = "HOME";

    public MainWindow()
    {
        // Runs first so that the named XAML controls used by the following lines exist.
        InitializeComponent(true);
        ApplicationVersionText.Text = "UM Viewer V0.65";
        Title = "UM Viewer — V0.65";
        InitializeHelp();
        AddIconsToTextOnlyActionButtons();
        UpdateLedModeButtonVisual();
        // Startup fails at once if the preview image has no MatrixTransform, because the zoom and
        // pan code relies on this transform.
        _cameraImageTransform = CameraPreviewImage.RenderTransform as MatrixTransform
            ?? throw new InvalidOperationException("Camera preview MatrixTransform is missing.");
        _measurementCursorBitmap = CreateMeasurementCursorBitmap();
        // The cursor hotspot is the centre of the crosshair bitmap, pixel 24 of 49.
        _measurementCursor = new Cursor(_measurementCursorBitmap, new PixelPoint(24, 24));
        _imagePanCursor = new Cursor(StandardCursorType.SizeAll);
        // The pointer timer ticks at render priority for measurement pointer updates.
        _measurementPointerTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(MeasurementPointerUpdateIntervalMilliseconds) };
        _measurementPointerTimer.Tick += OnMeasurementPointerTimerTick;
        // Seeds the last known connection state so the first policy tick compares against the
        // current state instead of a default.
        _lastVerifiedUmMicroscopeConnected = IsVerifiedUmMicroscopeConnected;
        // Checks the microscope access policy every 500 ms at background priority, and starts
        // immediately.
        _microscopeAccessPolicyTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _microscopeAccessPolicyTimer.Tick += OnMicroscopeAccessPolicyTimerTick;
        _microscopeAccessPolicyTimer.Start();
        SetImageProcessingMode(ImageProcessingMode.Color);
        SetMeasurementTool(MeasurementTool.None);
        UpdateCalibrationControls();
        // The top-bar and panel Z buttons share the same press and release handlers, so both sets
        // of buttons move the motor the same way.
        RegisterMotorPointerHandlers(TopZMinusButton, OnZMinusPressed, OnZMinusReleased);
        RegisterMotorPointerHandlers(TopZPlusButton, OnZPlusPressed, OnZPlusReleased);
        RegisterMotorPointerHandlers(PanelZMinusButton, OnZMinusPressed, OnZMinusReleased);
        RegisterMotorPointerHandlers(PanelZPlusButton, OnZPlusPressed, OnZPlusReleased);
        RegisterMotorPointerHandlers(PanelLedPlusButton, OnLedPlusPressed, OnLedPlusReleased);
        RegisterMotorPointerHandlers(PanelLedMinusButton, OnLedMinusPressed, OnLedMinusReleased);
        // The UVC and Raspberry Pi camera services report failures and diagnostics to the same
        // handlers.
        _camera.CaptureFailed += OnCameraCaptureFailed;
        _camera.DiagnosticMessage += OnCameraDiagnosticMessage;
        _rpiCamera.CaptureFailed += OnCameraCaptureFailed;
        _rpiCamera.DiagnosticMessage += OnCameraDiagnosticMessage;
        InitializeCompareTimer();
        InitializePerformanceProfiling();
    }

    /// <summary>
    /// Handlers are added on the tunnel route with handledEventsToo. Press and release therefore
    /// still arrive even when the Button marks the pointer event handled for its own click logic.
    /// Without this, a hold-to-move motor could miss its release.
    /// </summary>
    private static void RegisterMotorPointerHandlers(
        Button button,
        EventHandler<PointerPressedEventArgs> pressed,
        EventHandler<PointerReleasedEventArgs> released)
    {
        button.AddHandler(
            InputElement.PointerPressedEvent,
            pressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        button.AddHandler(
            InputElement.PointerReleasedEvent,
            released,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// Builds a 49×49 bitmap at 96 DPI. Both lines run from 3 to 45 through pixel 24. They are
    /// drawn first with a 4 px dark pen and then with a 2 px orange pen on the same points, which
    /// gives an orange cross with a dark border.
    /// </summary>
    private static RenderTargetBitmap CreateMeasurementCursorBitmap()
    {
        var dark = Brush.Parse("#E0000000");
        var orange = Brush.Parse("#FFFF5A36");
        var bitmap = new RenderTargetBitmap(
            new PixelSize(49, 49),
            new Vector(96, 96));
        // Disposing the drawing context at the end of the method completes the drawing into the
        // bitmap.
        using var context = bitmap.CreateDrawingContext();

        var outerPen = new Pen(dark, 4);
        var innerPen = new Pen(orange, 2);
        var outerHorizontalStart = new Point(3, 24);
        var outerHorizontalEnd = new Point(45, 24);
        var outerVerticalStart = new Point(24, 3);
        var outerVerticalEnd = new Point(24, 45);

        context.DrawLine(outerPen, outerHorizontalStart, outerHorizontalEnd);
        context.DrawLine(outerPen, outerVerticalStart, outerVerticalEnd);
        context.DrawLine(innerPen, outerHorizontalStart, outerHorizontalEnd);
        context.DrawLine(innerPen, outerVerticalStart, outerVerticalEnd);
        return bitmap;
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // Runs again here as well as in the constructor, presumably so that buttons realised after
        // construction also receive icons.
        AddIconsToTextOnlyActionButtons();
        var cancellationToken = _windowLifetimeCancellation.Token;
        // The linked source lets the status clock be stopped on its own when startup ends, while
        // still stopping if the whole window is cancelled.
        using var clockCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Starts as a completed task so the finally block can await it even if an exception occurs
        // before the clock starts.
        var clockTask = Task.CompletedTask;

        try
        {
            // The flag must be set before the first stage update, because
            // SetStartupInitializationStage does nothing while it is false.
            _startupInitializationActive = true;
            _startupCp2102ScanCompleted = false;
            MicroscopeInitializationPanel.IsVisible = true;
            SetCameraControls(true, false);
            SetStartupInitializationStage(
                "Starting application",
                "Preparing the controller and USB camera initialization sequence.");
            var clock = Stopwatch.StartNew();
            clockTask = UpdateStartupInitializationClockAsync(clock, clockCancellation.Token);

            // Let Avalonia paint the modal first; the actual serial handshake
            // remains an explicit phase rather than hidden work after this UI.
            await Task.Delay(TimeSpan.FromMilliseconds(150), cancellationToken);
            SetStartupInitializationStage(
                "CP2102 scan — step 1/2",
                "Reading the UM model and parameters before UVC startup; no motor initialization is requested.");

            // The finally block marks the scan as completed even when ConnectAsync throws, so code
            // that checks this flag does not wait forever.
            try
            {
                await ConnectAsync(cancellationToken);
            }
            finally
            {
                _startupCp2102ScanCompleted = true;
            }

            // Which message is logged and shown depends on whether the scan verified a microscope,
            // and the camera start then follows that result.
            var scanResult = IsVerifiedUmMicroscopeConnected
                ? $"verified UM microscope {_serial.ControllerSerialNumber}"
                : "no verified UM controller; ordinary UVC will use its lowest permitted resolution";
            _camera.RecordDiagnostic(
                $"STARTUP ORDER 1/2 COMPLETE: CP2102 scan result={scanResult}. UVC enumeration begins only after this marker.");
            SetStartupInitializationStage(
                "UVC start — step 2/2",
                IsVerifiedUmMicroscopeConnected
                    ? "UM model and parameters are retained; waiting for the preferred UVC camera before considering MIPI CSI."
                    : "CP2102 scan complete; checking UVC first and using MIPI CSI only if UVC is absent.");
            // Starts only after the serial scan has finished, keeping the startup order of serial
            // scan first and camera second.
            await StartCameraAtStartupAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The window or application is shutting down.
        }
        finally
        {
            // Stops the clock and then waits for its loop to exit before the panel is hidden, so a
            // late tick cannot write to it afterwards.
            clockCancellation.Cancel();
            try
            {
                await clockTask;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the expected shutdown path for the status clock.
            }
            // Clears the flag so any later stage updates are ignored.
            _startupInitializationActive = false;
            MicroscopeInitializationPanel.IsVisible = false;
        }
    }

    /// <summary>
    /// Refreshes the elapsed text every 250 ms, showing one decimal place, for example "Elapsed 3.2
    /// s". Cancelling makes Task.Delay throw OperationCanceledException, which the caller's finally
    /// block catches.
    /// </summary>
    private async Task UpdateStartupInitializationClockAsync(
        Stopwatch clock,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            MicroscopeInitializationElapsedText.Text =
                $"Elapsed {clock.Elapsed.TotalSeconds:0.0} s";
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
        }
    }

    private void SetStartupInitializationStage(string stage, string details)
    {
        // Outside the startup sequence, stage updates are dropped.
        if (!_startupInitializationActive)
        {
            return;
        }
        MicroscopeInitializationStageText.Text = stage;
        MicroscopeInitializationDetailsText.Text = details;
    }

    /// <summary>
    /// Observes the exception of a detached task so that a fault is never left unobserved.
    /// </summary>
    private static void ObserveDetachedTask(Task task)
    {
        // The continuation reads the Exception property, which marks the fault as observed. It
        // runs only for faulted tasks, synchronously on the default scheduler, and uses no
        // cancellation token, so it cannot be skipped.
        task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async void OnFreezeClick(object? sender, RoutedEventArgs e)
    {
        // Rejects the press while a freeze capture or another camera operation is still being
        // awaited. FreezeCurrentImageAsync sets both flags before its first await.
        if (_freezeCaptureInProgress || _cameraOperationInProgress)
        {
            StatusMessageText.Text = "Please wait for the current camera operation to finish.";
            return;
        }
        // Any active automatic-geometry session is cleared and the workspace returns home before
        // the image changes.
        if (_autoGeometryFeature != AutoGeometryFeature.None)
        {
            ClearAutoGeometrySession(false);
            ResetAutoWorkspaceToHome();
        }
        // While loaded media is shown, this button closes the media and does not freeze.
        if (_loadedMediaActive)
        {
            await CloseLoadedMediaAsync("top LIVE button");
            return;
        }
        // A running recording is stopped before either freezing or resuming, so the recording does
        // not go on across the change.
        if (_videoRecorder.IsRecording)
        {
            await StopVideoRecordingAsync("Freeze requested", true);
        }
        // When the image is already frozen, the button resumes live view instead.
        if (_isFrozen)
        {
            await ResumeLiveAfterFreezeAsync();
            return;
        }
        await FreezeCurrentImageAsync();
    }

    /// <summary>
    /// Freezes the current preview frame, then replaces it with a full-resolution
    /// still when the selected camera mode provides one. If the still capture
    /// fails, the preview frame remains frozen.
    /// </summary>
    private async Task FreezeCurrentImageAsync()
    {
        byte[]? previewFrame = null;
        int previewWidth;
        int previewHeight;
        // The display frame is copied under the queue gate, so a new camera frame cannot replace
        // it during the copy. ToArray gives the frozen state its own buffer.
        lock (_cameraQueueGate)
        {
            previewWidth = _displayCameraFrameWidth;
            previewHeight = _displayCameraFrameHeight;
            if (_displayCameraFrame is not null &&
                previewWidth > 0 &&
                previewHeight > 0)
            {
                previewFrame = _displayCameraFrame.ToArray();
            }
        }

        // Before the first camera frame arrives, there is nothing to freeze.
        if (previewFrame is null || previewWidth <= 0 || previewHeight <= 0)
        {
            StatusMessageText.Text = "FRZ is available after the first camera frame.";
            return;
        }

        // The preview copy is frozen first, so the user sees an immediate freeze even if the
        // full-resolution capture below takes time or fails.
        lock (_cameraFrameLock)
        {
            _frozenCameraFrame = previewFrame;
            _frozenProcessedCameraFrame = null;
            _frozenFrameWidth = previewWidth;
            _frozenFrameHeight = previewHeight;
            _isFrozen = true;
            // False because the live stream is still running at this point. It is set to true only
            // once the backends are stopped for a still capture.
            _frozenCaptureStoppedLiveStream = false;
        }
        // The frozen frame is a new analysis source, so cached analysis is invalidated and
        // recomputed from it.
        InvalidateAnalysisSource();
        RequestAnalysisRefresh(force: true);
        SetFreezeButtonState(true, false);
        SynchronizeInspectionWindow();

        var nativeSize = GetSelectedNativeCaptureSize();
        var nativeWidth = nativeSize.Width;
        var nativeHeight = nativeSize.Height;
        // A still is captured only if the native size is larger in either dimension. For example,
        // a 1920×1080 preview with a 3840×2160 native mode captures a still, while equal sizes
        // keep the frozen preview.
        var hasLargerNativeFrame = nativeWidth > previewWidth ||
                                   nativeHeight > previewHeight;
        var source = _selectedCameraSource;
        var resolution = _selectedResolutionOption;
        if (!hasLargerNativeFrame || !IsAnyCameraRunning || source is null || resolution is null)
        {
            StatusMessageText.Text =
                $"Frozen preview: {previewWidth}×{previewHeight}. " +
                "The selected camera mode does not provide a larger still frame.";
            return;
        }

        // The busy flags are set before any await, so a second press goes to the busy message in
        // OnFreezeClick.
        _freezeCaptureInProgress = true;
        _cameraOperationInProgress = true;
        _frozenCaptureStoppedLiveStream = true;
        SetFreezeButtonState(true, true);
        SetCameraControls(true, false);
        SetCameraState("CAM Freezing", "#FFCC66");
        StatusMessageText.Text = $"Capturing full-resolution Freeze {nativeWidth}×{nativeHeight}...";

        try
        {
            // Stop all camera paths so there cannot be two capture sessions
            // contending for the same device node.
            await StopAllCameraBackendsAsync(clearImage: false);

            // Captures with the source and resolution read before the await, so a later change of
            // selection does not affect this capture.
            var still = await CaptureSelectedStillFrameAsync(
                source,
                resolution,
                _windowLifetimeCancellation.Token);
            lock (_cameraFrameLock)
            {
                _frozenCameraFrame = still.Pixels;
                _frozenProcessedCameraFrame = null;
                _frozenFrameWidth = still.Width;
                _frozenFrameHeight = still.Height;
            }
            InvalidateAnalysisSource();

            // The processing settings are read together under the frame lock, so the still is
            // processed with one consistent set of values.
            ImageProcessingMode mode;
            byte threshold;
            double gamma;
            lock (_cameraFrameLock)
            {
                mode = _imageProcessingMode;
                threshold = _binaryThreshold;
                gamma = _gammaLevel;
            }
            if (HasImageProcessingEffect(mode, gamma))
            {
                // The output buffer has the same length as the still's pixel buffer.
                var processed = new byte[still.Pixels.Length];
                // Processing runs on a worker thread to keep the UI responsive with large stills,
                // and it uses the separate _frozenImageProcessing instance.
                await Task.Run(() => _frozenImageProcessing.Process(
                    still.Pixels,
                    processed,
                    still.Width,
                    still.Height,
                    mode,
                    threshold,
                    GetImageProcessingRegion(still.Width, still.Height),
                    gamma,
                    ImageProcessingExecution.LivePreview), _windowLifetimeCancellation.Token);
                lock (_cameraFrameLock)
                {
                    // A new Freeze may have replaced the still during an
                    // awaited acquisition. Never attach this processed pair
                    // to a different native source frame.
                    if (ReferenceEquals(_frozenCameraFrame, still.Pixels))
                    {
                        _frozenProcessedCameraFrame = processed;
                    }
                }
                WriteCameraBitmapPixels(
                    processed,
                    still.Width,
                    still.Height);
            }
            else
            {
                WriteCameraBitmapPixels(
                    still.Pixels,
                    still.Width,
                    still.Height);
            }
            // Records the still's size as the rendered size, replacing the preview dimensions.
            _lastRenderedFrameWidth = still.Width;
            _lastRenderedFrameHeight = still.Height;
            // Force Avalonia to re-read the complete bitmap even if its
            // dimensions are unchanged.
            CameraPreviewImage.InvalidateVisual();
            CameraPlaceholderPanel.IsVisible = false;
            CameraPreviewWatermark.IsVisible = false;
            // The "True 4K" label is used only when both dimensions reach 3840×2160. Any other
            // still is labelled native.
            SetCameraState(
                still.Width >= 3840 && still.Height >= 2160
                    ? "CAM True 4K FRZ"
                    : "CAM Native FRZ",
                "#8FE388");
            StatusMessageText.Text =
                $"Full-resolution Freeze: {still.Width}×{still.Height}. " +
                "Digital Zoom now uses the native still pixels; press LIVE to resume 1080p preview.";
            RequestAnalysisRefresh(force: true);
        }
        catch (OperationCanceledException) when (_windowLifetimeCancellation.IsCancellationRequested)
        {
            // The application or window is closing; suppress stale UI updates.
            return;
        }
        catch (Exception exception)
        {
            _camera.RecordDiagnostic(
                $"Full-resolution Freeze failed; retained the preview frame. {exception.Message}");
            // Restores the preview copy taken before the capture, so a failed still leaves the
            // earlier frozen preview in place instead of a partial frame.
            lock (_cameraFrameLock)
            {
                _frozenCameraFrame = previewFrame;
                _frozenProcessedCameraFrame = null;
                _frozenFrameWidth = previewWidth;
                _frozenFrameHeight = previewHeight;
            }
            InvalidateAnalysisSource();
            RequestAnalysisRefresh(force: true);
            _lastRenderedFrameWidth = previewWidth;
            _lastRenderedFrameHeight = previewHeight;
            SetCameraState("CAM Preview FRZ", "#FFCC66");
            StatusMessageText.Text =
                $"Full-resolution Freeze failed; the {previewWidth}×{previewHeight} " +
                $"preview remains frozen. Press LIVE to restart. {exception.Message}";
        }
        finally
        {
            // The finally block always clears the busy flags and restores the controls, whether
            // the still succeeded, failed, or was cancelled.
            _freezeCaptureInProgress = false;
            _cameraOperationInProgress = false;
            SetFreezeButtonState(true, false);
            SetCameraControls(false, false);
            SynchronizeInspectionWindow();
        }
    }
}
