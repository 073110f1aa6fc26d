/*
 * Holds the main window's shared state as fields and constants, grouped by feature: the AIP and
 * multi-feature pages, denoise, HDR, EDF and static fusion, annotations, measurement and
 * calibration, automatic line, circle, rectangle and shape detection, the live camera pipeline,
 * digital zoom and panning, loaded media, reference comparison, engineering mode, full-range
 * autofocus, help, view and analysis regions, recognition, performance sampling and capture
 * storage. Several features keep a nullable CancellationTokenSource, a busy or in-progress flag
 * and a long request id or generation counter side by side. Every feature shares the window's
 * camera frame buffers and its image sizes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Avalonia.Media.Immutable;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using PelveNex.Imaging;
using PelveNex.Models;
using PelveNex.Services;
using Path = System.IO.Path;
using Rect = Avalonia.Rect;
using System.Runtime;
using System.Runtime.Versioning;
using System.IO.Compression;
using System.IO;
using System.Text.Json;
using UMViewer.Windows.Imaging;

namespace PelveNex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// EDF frame limits. Automatic mode needs at least 3 frames, and no run may use more than 12,
    /// so where both limits apply an automatic run uses 3 to 12 frames.
    /// </summary>
    private const int MaximumEdfFrames = 12;
    private const int MinimumAutomaticEdfFrames = 3;
    private AipFeaturePage _aipFeaturePage;
    private MultiFeaturePage _multiFeaturePage;
    private bool _denoiseActive;
    private bool _showDenoiseOriginal;
    private bool _stabilizationActive;
    private byte[]? _aipFrameBufferA;
    private byte[]? _aipFrameBufferB;
    private byte[]? _latestAipCaptureFrame;
    private int _latestAipCaptureWidth;
    private int _latestAipCaptureHeight;
    private long _nextAipStatusUpdate;
    private int _hdrWidth;
    private int _hdrHeight;
    private bool _hdrProcessing;
    private int _edfWidth;
    private int _edfHeight;
    private bool _edfAutomaticMode;
    /// <summary>
    /// The two EDF positions are nullable ints, so null means the position is not set, which is not
    /// the same as the valid position 0.
    /// </summary>
    private int? _edfPositionA;
    private int? _edfPositionB;
    private bool _edfProcessing;
    private CancellationTokenSource? _edfAutomaticCancellation;
    private StaticFusionKind _staticFusionKind;
    private byte[]? _staticFusionOriginal;
    private byte[]? _staticFusionResult;
    private int _staticFusionWidth;
    private int _staticFusionHeight;
    private bool _showStaticFusionOriginal;
    private AnnotationInputMode _annotationInputMode;
    /// <summary>
    /// Starts as an empty list rather than null, so the drawn-point collection exists from
    /// construction onward.
    /// </summary>
    private List<ImageCoordinate> _activeDrawPoints = new();
    private IPointer? _annotationCapturedPointer;
    private string? _pendingAnnotationText;
    private ImageCoordinate? _pendingAnnotationPreviewAnchor;
    /// <summary>
    /// Null means no annotation is selected. This keeps index 0 free to mean the first annotation.
    /// </summary>
    private int? _selectedAnnotationIndex;
    private bool _draggingAnnotation;
    private ImageCoordinate _annotationDragStart;
    private ScreenAnnotation _annotationBeforeDrag;
    private CancellationTokenSource? _measurementLongPressCancellation;
    private IPointer? _measurementLongPressPointer;
    private Point _measurementLongPressStart;
    private ImageCoordinate? _deferredMeasurementClickPoint;
    private int? _measurementLongPressTarget;
    private bool _measurementLongPressTriggered;
    /// <summary>
    /// The applied scale is nullable, so null stays distinct from every numeric scale, including 0.
    /// The marker, reference diameter and decision source beside it are nullable for the same
    /// reason.
    /// </summary>
    private double? _millimetresPerPixel;
    private string? _calibrationMarker;
    private double? _calibrationReferenceDiameterMm;
    private string? _calibrationDecisionSource;
    private bool _autoCalibrationGuideVisible;
    private bool _autoCalibrationBusy;
    private bool _autoCalibrationFrozeLive;
    private long _autoCalibrationRequestId;
    private AutoCalibrationEngine.ScanResult _autoCalibrationScan;
    private BgraImageFrame _autoCalibrationSourceFrame;
    /// <summary>
    /// The proposed scale, marker, reference diameter and source mirror the applied calibration
    /// fields above. A proposal can therefore be held separately without overwriting the
    /// calibration currently applied.
    /// </summary>
    private double? _proposedMillimetresPerPixel;
    private double? _autoCalibrationCoordinateDiameter;
    private string? _autoCalibrationProposedMarker;
    private double? _autoCalibrationProposedReferenceDiameterMm;
    private string? _autoCalibrationProposedSource;
    private string? _autoCalibrationGlyphCandidateMarker;
    private double? _autoCalibrationGlyphCandidateReferenceDiameterMm;
    private CalibrationOverlayMode _calibrationOverlayMode;
    /// <summary>
    /// The default ROI sizes are fractions. The line ROI fraction of 0.012 is half of the 0.024
    /// shared by the circle, rectangle and shape defaults.
    /// </summary>
    private const double DefaultAutoLineRoiFraction = 0.012;
    private const double DefaultAutoCircleRoiFraction = 0.024;
    private const double DefaultAutoRectangleRoiFraction = 0.024;
    private const double DefaultAutoShapeRoiFraction = 0.024;
    private AutoGeometryFeature _autoGeometryFeature;
    /// <summary>
    /// This field uses a BitmapSource from the System.Windows.Media.Imaging namespace, not one of
    /// the Avalonia bitmap types used by the other image fields.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource _autoGeometrySource;
    private bool _autoGeometryFrozeLive;
    private bool _autoGeometryBusy;
    private bool _autoGeometryPresentationVisible;
    private bool _autoGeometryPointerPaused;
    private long _autoGeometryRequestId;
    private ImageCoordinate? _autoGeometryGuidePoint;
    private Point? _autoGeometryPointerDown;
    /// <summary>
    /// Null means no automatically detected selection is locked. Index 0 is a real selection.
    /// </summary>
    private int? _autoLockedSelectionIndex;
    private AutoLineEngine.EdgeCandidate _autoLineFirstEdge;
    private AutoLineEngine.EdgeCandidate _autoLineSecondEdge;
    private AutoLineEngine.LinePair _autoLinePair;
    private AutoCircleEngine.CircleCandidate _autoCircleResult;
    private AutoCircleEngine.CircleCandidate _autoTwoCircleFirst;
    private AutoCircleEngine.CircleCandidate _autoTwoCircleSecond;
    private AutoRectangleEngine.RectangleCandidate _autoRectangleResult;
    private AutoShapeEngine.ShapeCandidate _autoShapeResult;
    private const string ApplicationVersionLabel = "V0.65";
    /// <summary>
    /// Size caps for a camera that is not verified. 640 by 480 comes to 307,200 pixels per frame.
    /// </summary>
    private const int UnverifiedCameraMaximumWidth = 640;
    private const int UnverifiedCameraMaximumHeight = 480;
    /// <summary>
    /// Discovery retry counts: 20 attempts for a verified UM UVC device against 3 for a general UVC
    /// device. The 4 startup recovery attempts are counted separately.
    /// </summary>
    private const int VerifiedUmUvcDiscoveryAttempts = 20;
    private const int GeneralUvcDiscoveryAttempts = 3;
    private const int StartupCameraRecoveryAttempts = 4;
    /// <summary>
    /// A 12 ms interval allows at most about 83 measurement pointer updates per second (1000 / 12 ≈
    /// 83.3).
    /// </summary>
    private const double MeasurementPointerUpdateIntervalMilliseconds = 12d;
    private CancellationTokenSource? _focusPollingCancellation;
    private CancellationTokenSource? _ledPlusSafetyCancellation;
    private CancellationTokenSource? _ledMinusSafetyCancellation;
    private WriteableBitmap? _cameraBitmap;
    private byte[]? _latestCameraFrame;
    private byte[]? _displayCameraFrame;
    private int _displayCameraFrameWidth;
    private int _displayCameraFrameHeight;
    private byte[]? _processedCameraFrame;
    private byte[]? _frozenProcessedCameraFrame;
    private byte[]? _frozenCameraFrame;
    private int _lastRenderedFrameWidth;
    private int _lastRenderedFrameHeight;
    /// <summary>
    /// Marked volatile, so a write on one thread is seen by reads on other threads without a lock,
    /// and the compiler does not cache or reorder those accesses.
    /// </summary>
    private volatile bool _isFrozen;
    private bool _freezeCaptureInProgress;
    private bool _frozenCaptureStoppedLiveStream;
    private bool _preserveImageViewOnNextSourceSizeChange;
    private int _frozenFrameWidth;
    private int _frozenFrameHeight;
    /// <summary>
    /// Processing starts in colour mode until another mode is chosen.
    /// </summary>
    private ImageProcessingMode _imageProcessingMode = ImageProcessingMode.Color;
    private int _latestCameraFrameWidth;
    private int _latestCameraFrameHeight;
    private long _latestCameraFrameReceivedAt;
    private PerformanceFrameToken _latestPerformanceFrameToken;
    private long _lastCameraSceneAt;
    private bool _latestCameraFrameAvailable;
    private bool _cameraProcessingWorkerActive;
    private long _cameraInputFrameSequence;
    private long _cameraFrameGeneration;
    private long _imageProcessingGeneration;
    private long _cameraFramesReceived;
    private long _cameraFramesDisplayed;
    private long _cameraFramesDropped;
    private TimeSpan _lastCameraStatisticsAt;
    private long _lastCameraStatisticsReceived;
    private long _lastCameraStatisticsDisplayed;
    private long _lastCameraStatisticsDropped;
    private UvcCameraDevice? _selectedCamera;
    private UvcCameraMode? _selectedCameraMode;
    private CameraSourceOption? _selectedCameraSource;
    private CameraResolutionOption? _selectedResolutionOption;
    private int _cameraSourceCount;
    private int _resolutionOptionCount;
    private bool _updatingCameraSelector;
    private bool _updatingResolutionSelector;
    private bool _cameraOperationInProgress;
    private bool _safeShutdownStarted;
    private bool _closingAfterSafeShutdown;
    private int _disconnectCleanupStarted;
    private bool _connectInProgress;
    private bool _cameraRecoveryPendingAfterControllerReconnect;
    private CameraSourceOption? _cameraSourceBeforeControllerDisconnect;
    private CameraResolutionOption? _cameraResolutionBeforeControllerDisconnect;
    private bool _startupInitializationActive;
    private bool _startupCp2102ScanCompleted;
    private bool _zPlusActive;
    private bool _zMinusActive;
    private bool _ledPlusActive;
    private bool _ledMinusActive;
    private bool _usbResetInProgress;
    /// <summary>
    /// The active LED mode starts off, while the next mode to apply starts at the 800 mode. The
    /// first change therefore selects 800 rather than cycling from off.
    /// </summary>
    private int _activeLedMode = UmControllerStatus.LedModeOff;
    private int _nextLedMode = UmControllerStatus.LedMode800;
    private MeasurementTool _activeMeasurementTool = MeasurementTool.None;
    private ImageCoordinate? _measurementPreviewPoint;
    private MeasurementItem? _lastFinishUndoCandidate;
    /// <summary>
    /// The timers are readonly, so each field keeps the same instance from construction onward. It
    /// can be started and stopped but not replaced.
    /// </summary>
    private readonly DispatcherTimer _measurementPointerTimer;
    private readonly DispatcherTimer _microscopeAccessPolicyTimer;
    private bool _lastVerifiedUmMicroscopeConnected;
    private bool _cameraPolicyUpdateInProgress;
    private MeasurementPointerUpdateKind _pendingMeasurementPointerUpdate;
    private ImageCoordinate _latestMeasurementPointerPoint;
    private long _latestMeasurementPointerAt;
    private Canvas? _measurementDrawingCanvas;
    /// <summary>
    /// The cursor bitmap and both cursors are readonly, so they are assigned only during
    /// construction and remain in place for the window's lifetime.
    /// </summary>
    private readonly RenderTargetBitmap _measurementCursorBitmap;
    private readonly Cursor _measurementCursor;
    private readonly Cursor _imagePanCursor;
    /// <summary>
    /// A single readonly MatrixTransform serves the camera image. Zoom and pan changes must update
    /// this instance, because the field cannot be pointed at a new transform.
    /// </summary>
    private readonly MatrixTransform _cameraImageTransform = new();
    /// <summary>
    /// Digital zoom ranges from 1.0 to 32.0. If each step multiplies by 1.15, then 1.15^24 ≈ 28.6
    /// and 1.15^25 ≈ 32.9, so about 25 steps cover the whole range and the last step would exceed
    /// 32.
    /// </summary>
    private const double MinimumDigitalZoom = 1.0;
    private const double MaximumDigitalZoom = 32.0;
    private const double DigitalZoomStep = 1.15;
    private double _imageOffsetX;
    private double _imageOffsetY;
    private int _imageSourceWidth;
    private int _imageSourceHeight;
    private bool _isImagePanning;
    private Point _lastImagePanPosition;
    private InspectionWindow? _inspectionWindow;
    private UmControllerStatus? _lastControllerStatus;
    private long _calibrationChangeRevisionV065;
    private CameraIqProfile? _cameraIqProfile;
    private bool _updatingCameraIqUi;
    private bool _cameraIqBusy;
    private bool _cameraIqDirty;
    private bool _cameraIqCloseReminderShown;
    private bool _captureSaveInProgress;
    private DispatcherTimer? _recordingUiTimer;
    private bool _videoStopInProgress;
    private bool _loadedMediaOperationInProgress;
    private bool _loadedMediaActive;
    private bool _loadedMediaIsVideo;
    private bool _loadedMediaFirstFrameDisplayed;
    private string? _loadedMediaPath;
    private int _loadedMediaWidth;
    private int _loadedMediaHeight;
    private int _loadedMediaPreviewWidth;
    private int _loadedMediaPreviewHeight;
    private double _loadedMediaFrameRate;
    private TimeSpan _loadedMediaDuration;
    private TimeSpan _loadedMediaPosition;
    private bool _loadedMediaPlaybackStopped;
    private bool _loadedMediaPlaybackPaused;
    private byte[]? _loadedMediaFirstVideoFrame;
    private byte[]? _loadedMediaProcessedFrame;
    private long _loadedMediaGeneration;
    /// <summary>
    /// The maximum alignment offset of 64 is an int, while the stored reference offsets X and Y are
    /// doubles and can hold fractional values.
    /// </summary>
    private const int CompareMaximumAlignmentOffset = 64;
    private byte[]? _compareReferenceFrame;
    private byte[]? _latestCompareLiveFrame;
    private byte[]? _comparePresentationBuffer;
    private byte[]? _compareUiPresentationBuffer;
    private byte[]? _compareStaticPresentationBuffer;
    private byte[]? _compareInteractionLiveBuffer;
    private byte[]? _compareInteractionPresentationBuffer;
    private int _latestCompareLiveWidth;
    private int _latestCompareLiveHeight;
    private int _compareWidth;
    private int _compareHeight;
    private double _compareReferenceOffsetX;
    private double _compareReferenceOffsetY;
    private bool _compareBlinkShowsReference;
    private DispatcherTimer? _compareBlinkTimer;
    private DispatcherTimer? _compareAlignmentUpdateTimer;
    private CancellationTokenSource? _compareAlignmentCancellation;
    private bool _compareAlignmentRunning;
    private bool _compareAlignmentDragging;
    private Point _lastCompareAlignmentPosition;
    private Point _latestCompareAlignmentPosition;
    private bool _compareAlignmentPositionPending;
    private bool _compareLiveTrackingRequested;
    private long _compareLiveFrameGeneration;
    private int _compareRenderWorkerActive;
    private int _compareRenderPending;
    private long _compareRenderRequestId;
    private int _engineeringHardwareOperationInProgress;
    /// <summary>
    /// Engineering mode counts clicks towards 7 and records both the first and the latest click
    /// time. This allows the span and the gap between clicks to be measured separately.
    /// </summary>
    private const int EngineeringModeActivationClickCount = 7;
    /// <summary>
    /// The hold movement threshold of 12.0 is a double to match Avalonia Point coordinates. It sits
    /// alongside the stored hold start point and the captured pointer.
    /// </summary>
    private const double SolveMexWebsiteHoldMovementThreshold = 12.0;
    private const string SolveMexWebsiteUrl = "https://www.maker.example";
    private int _engineeringModeClickCount;
    private long _engineeringModeFirstClickAt;
    private long _engineeringModeLastClickAt;
    private EngineeringModeWindow? _engineeringModeWindow;
    private CancellationTokenSource? _solveMexWebsiteHoldCancellation;
    private IPointer? _solveMexWebsiteHoldPointer;
    private Point _solveMexWebsiteHoldStart;
    private bool _solveMexWebsiteOpenedForCurrentPress;
    /// <summary>
    /// The full-range autofocus upper bound of 65535 is the largest value a 16-bit unsigned integer
    /// can hold. The position tolerances are 24, or 2 for an assigned position.
    /// </summary>
    private const int FullRangeAfMaximumPosition = 65535;
    private const int FullRangeAfPositionTolerance = 24;
    private const int FullRangeAfAssignedPositionTolerance = 2;
    /// <summary>
    /// With a coarse spacing of 100 across 0 to 65535, samples at 0, 100, … 65500 give 656
    /// positions, each using 1 frame after 1 discarded post-arrival frame.
    /// </summary>
    private const int FullRangeAfCoarseSampleSpacing = 100;
    private const int FullRangeAfCoarseFramesPerPoint = 1;
    private const int FullRangeAfPostArrivalDiscardFrames = 1;
    private const int FullRangeAfInitialRoiPixels = 200;
    /// <summary>
    /// A second pass spanning ±100 around a peak and sampled every 10 covers 21 positions, for
    /// example 4900 to 5100. It waits 180 ms to settle and approaches with a preload of 40.
    /// </summary>
    private const int FullRangeAfSecondPassHalfRange = 100;
    private const int FullRangeAfSecondPassSampleSpacing = 10;
    private const int FullRangeAfPeakApproachPreload = 40;
    private const int FullRangeAfSecondPassSettleMilliseconds = 180;
    /// <summary>
    /// The slow-step limit of 8 counts steps without progress. It is a plain count, not a position
    /// distance like the other autofocus constants.
    /// </summary>
    private const int FullRangeAfSlowStepNoProgressLimit = 8;
    private CancellationTokenSource? _fullRangeAfCancellation;
    private FullRangeAfDisplayContext? _fullRangeAfDisplayContext;
    private bool _fullRangeAfRoiSetup;
    private bool _fullRangeAfInProgress;
    private bool _fullRangeAfResolutionRestoreFailed;
    private int? _fullRangeAfLastPosition;
    private FullRangeFocusFrame _latestFullRangeAfFocusFrame = new();
    private long _fullRangeAfFocusFramesCaptured;
    private int _fullRangeAfFocusFrameActive;
    private int _fullRangeAfFocusFrameErrors;
    private HelpDocument? _helpDocument;
    private int _helpChapterIndex;
    private bool _helpInitialized;
    private bool _updatingHelpUi;
    /// <summary>
    /// −1 serves as the full-view value for the view ROI size because no real pixel size is
    /// negative. _viewRoiSize starts at this value.
    /// </summary>
    private const int ViewRoiFull = -1;
    /// <summary>
    /// Analysis ROIs start at 64 pixels, which is also their minimum. A new ROI therefore begins at
    /// the smallest allowed size.
    /// </summary>
    private const int MinimumAnalysisRoiPixels = 64;
    private const int InitialAnalysisRoiPixels = 64;
    /// <summary>
    /// Corner hit radius of 15.0 for picking an analysis ROI corner with the pointer.
    /// </summary>
    private const double AnalysisRoiCornerHitRadius = 15.0;
    private int _viewRoiSize = ViewRoiFull;
    private bool _viewRoiDragging;
    private DispatcherTimer? _viewRoiUpdateTimer;
    private bool _viewRoiRenderPending;
    private bool _recognitionBoxArmed;
    private bool _recognitionBoxDrawing;
    private bool _recognitionBoxActive;
    private double _recognitionBoxStartX;
    private double _recognitionBoxStartY;
    private double _recognitionBoxEndX;
    private double _recognitionBoxEndY;
    private bool _pipVisible;
    private bool _pipLocked;
    private PipDisplayMode _pipMode = PipDisplayMode.Hidden;
    private WriteableBitmap? _pipBitmap;
    private byte[]? _pipPixels;
    private string? _recognitionUrl;
    private BarcodeRecognitionResult? _barcodeResult;
    private string? _recognizedText;
    private bool _recognitionResultIsBarcode;
    private ViewAnalysisKind _analysisKind = ViewAnalysisKind.None;
    private long _analysisLastComputedTimestamp;
    /// <summary>
    /// Starts at 1 instead of the default 0, so it already differs from any long counter that has
    /// never been assigned.
    /// </summary>
    private long _analysisStateGeneration = 1;
    private byte[]? _pendingLiveAnalysisFrame;
    private byte[]? _workingLiveAnalysisFrame;
    private int _pendingLiveAnalysisWidth;
    private int _pendingLiveAnalysisHeight;
    private long _pendingLiveAnalysisSourceGeneration;
    private long _pendingLiveAnalysisRequestId;
    private bool _liveAnalysisFramePending;
    private bool _liveAnalysisWorkerActive;
    private long _liveAnalysisRequestId;
    private AnalysisPublication? _latestAnalysisPublication;
    private AnalysisPublication? _renderedAnalysisPublication;
    /// <summary>
    /// These render and refresh markers are int rather than bool. Interlocked.Exchange and
    /// CompareExchange accept int but have no bool overload.
    /// </summary>
    private int _analysisRenderScheduled;
    private int _analysisRefreshWorkerActive;
    private int _analysisRefreshPending;
    private int _analysisRefreshForcePending;
    /// <summary>
    /// The refresh generation and the focus history source generation are long counters.
    /// Incrementing a long does not wrap in any realistic session.
    /// </summary>
    private long _analysisRefreshGeneration;
    private long _focusHistorySourceGeneration;
    private ViewAnalysisKind _initializedAnalysisRois;
    private ViewAnalysisKind _draggedAnalysisRoiKind = ViewAnalysisKind.None;
    private AnalysisRoiInteraction _analysisRoiInteraction = AnalysisRoiInteraction.None;
    private Point _analysisRoiPointerStart;
    private NormalizedAnalysisRoi _analysisRoiStart;
    private DispatcherTimer? _analysisRoiUpdateTimer;
    private bool _analysisRoiRefreshPending;
    private Border? _draggedAnalysisPanel;
    private Point _analysisDragStart;
    private Point _analysisPanelStart;
    private bool _measurementEditMode;
    /// <summary>
    /// Null means no measurement is selected. The control point index being dragged is likewise
    /// nullable, so point 0 stays a valid choice.
    /// </summary>
    private int? _selectedMeasurementIndex;
    private int? _draggingMeasurementControlPointIndex;
    private IPointer? _measurementEditCapturedPointer;
    private bool _measurementEditReceivedMove;
    private MeasurementUndoSnapshot? _measurementUndoSnapshot;
    /// <summary>
    /// The static render state mirrors the compare render state: a buffer, int active and pending
    /// markers, and a long request id.
    /// </summary>
    private byte[]? _staticRenderProcessedBuffer;
    private int _staticRenderWorkerActive;
    private int _staticRenderPending;
    private long _staticRenderRequestId;
    private DispatcherTimer? _performanceHeartbeatTimer;
    /// <summary>
    /// The performance sample fields keep the previous heartbeat, allocated bytes and
    /// per-generation collection counts. The change in each can then be taken between two samples.
    /// </summary>
    private long _performanceLastHeartbeatAt;
    private long _performanceLastRuntimeSampleAt;
    private long _performanceLastAllocatedBytes;
    private int _performanceLastGen0Collections;
    private int _performanceLastGen1Collections;
    private int _performanceLastGen2Collections;
    /// <summary>
    /// Folder names for captures and VIX files, kept as constants so every use of them gets the
    /// same name.
    /// </summary>
    private const string CaptureStorageFolderName = "Capture";
    private const string VixStorageFolderName = "VIX";

    /// <summary>
    /// Flag for a VIX operation in progress, separate from the capture-save and loaded-media flags.
    /// </summary>
    private bool _vixOperationInProgress;
}
