/*
 * Plays, resumes and stops a loaded video file. Both handlers share
 * _loadedMediaOperationInProgress as a one-at-a-time lock and disable the load button while it is
 * held. The paused and stopped flags together decide whether PLAY resumes in place or restarts
 * from zero. A failure in either path leaves the state marked stopped, so the next PLAY restarts.
 * The generation is advanced before every fresh start and every stop.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PelveNex.Services;

namespace PelveNex.Views;

public partial class MainWindow
{
    private async void TogglePlayLoadedVideo()
    {
        // Rejects the call only while a video is actively playing; a paused or stopped video, or
        // one whose service reports not playing, proceeds.
        if (!_loadedMediaActive
            || !_loadedMediaIsVideo
            || _loadedMediaOperationInProgress
            || (!_loadedMediaPlaybackPaused
                    && !_loadedMediaPlaybackStopped
                    && _loadedMediaService.IsPlaying))
        {
            return;
        }

        _loadedMediaOperationInProgress = true;
        CaptureLoadButton.IsEnabled = false;
        UpdateLoadedVideoControlState();

        var fileName = Path.GetFileName(_loadedMediaPath ?? string.Empty);
        try
        {
            // Resume is tried only when paused; if not paused, or Resume returns false, playback
            // restarts from the beginning.
            if (!(_loadedMediaPlaybackPaused && _loadedMediaService.Resume()))
            {
                // A missing path throws into the general catch below, which marks playback
                // stopped.
                var path = _loadedMediaPath
                    ?? throw new InvalidOperationException("The loaded-video path is no longer available.");
                AdvanceLoadedMediaGeneration();
                _loadedMediaPosition = TimeSpan.Zero;
                // -1 is a value no playback second takes, so the next displayed second always
                // differs from it.
                _loadedMediaLastDisplayedSecond = -1;
                _loadedMediaPlaybackStopped = false;
                _loadedMediaPlaybackPaused = false;
                // Frames are delivered through RenderLoadedVideoFrameAsync and errors through
                // OnLoadedVideoPlaybackFailedAsync; the returned info replaces the stored sizes,
                // frame rate and duration.
                var info = await _loadedMediaService.StartVideoAsync(
                    path,
                    RenderLoadedVideoFrameAsync,
                    OnLoadedVideoPlaybackFailedAsync,
                    _windowLifetimeCancellation.Token);
                _loadedMediaWidth = info.SourceWidth;
                _loadedMediaHeight = info.SourceHeight;
                _loadedMediaPreviewWidth = info.PreviewWidth;
                _loadedMediaPreviewHeight = info.PreviewHeight;
                _loadedMediaFrameRate = info.FrameRate;
                _loadedMediaDuration = info.Duration;
            }
            else
            {
                _loadedMediaPlaybackPaused = false;
                _loadedMediaPlaybackStopped = false;
            }

            LoadedMediaTitleText.Text = "LOADED VIDEO • PLAYING";
            LoadedMediaDetailText.Text =
                "PLAYING • use PAUSE or STOP • LIVE returns to the camera";
            UpdateLoadedVideoTimeDisplay(_loadedMediaPosition, force: true);
            SetCaptureStatus(
                "LOAD video — " + fileName + " — PLAYING at "
                + FormatMediaDuration(_loadedMediaPosition));
            StatusMessageText.Text = "LOADED VIDEO • PLAYING — " + fileName;
            SynchronizeInspectionWindow("LOADED VIDEO");
        }
        catch (OperationCanceledException)
            when (_windowLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Marking it stopped rather than paused makes the next PLAY take the restart path.
            _loadedMediaPlaybackPaused = false;
            _loadedMediaPlaybackStopped = true;
            SetCaptureStatus("PLAY failed: " + ex.Message);
            StatusMessageText.Text = "Loaded video could not resume; the current frame remains visible.";
        }
        finally
        {
            _loadedMediaOperationInProgress = false;
            // The load button stays disabled while a capture save is still running.
            CaptureLoadButton.IsEnabled = !_captureSaveInProgress;
            UpdateLoadedVideoControlState();
        }
    }

    private async void StopLoadedVideo()
    {
        // A second STOP, or one during another media operation, is ignored.
        if (!_loadedMediaActive
            || !_loadedMediaIsVideo
            || _loadedMediaPlaybackStopped
            || _loadedMediaOperationInProgress)
        {
            return;
        }

        _loadedMediaOperationInProgress = true;
        CaptureLoadButton.IsEnabled = false;
        UpdateLoadedVideoControlState();

        var fileName = Path.GetFileName(_loadedMediaPath ?? string.Empty);
        try
        {
            AdvanceLoadedMediaGeneration();
            await _loadedMediaService.StopAsync();
            _loadedMediaPlaybackPaused = false;
            // Stopped stays false while the first frame is restored and is set true only after
            // rendering, or in the catch if restoring fails.
            _loadedMediaPlaybackStopped = false;
            _loadedMediaPosition = TimeSpan.Zero;
            _loadedMediaLastDisplayedSecond = -1;

            var firstFrame = _loadedMediaFirstVideoFrame;
            // The first frame is decoded at most once; a clone is cached so the cached array is
            // not the one handed to the renderer.
            if (firstFrame is null && !string.IsNullOrWhiteSpace(_loadedMediaPath))
            {
                var decoded = await LoadedMediaService.DecodeVideoPreviewFrameAsync(
                    _loadedMediaPath,
                    _windowLifetimeCancellation.Token);
                firstFrame = decoded.Pixels;
                _loadedMediaFirstVideoFrame = (byte[])decoded.Pixels.Clone();
                _loadedMediaPreviewWidth = decoded.Width;
                _loadedMediaPreviewHeight = decoded.Height;
            }

            // With neither a cached frame nor a path, nothing is rendered but the state still
            // becomes stopped.
            if (firstFrame is not null)
            {
                await RenderLoadedVideoFrameAsync(
                    firstFrame,
                    _loadedMediaPreviewWidth,
                    _loadedMediaPreviewHeight,
                    TimeSpan.Zero);
            }

            _loadedMediaPlaybackStopped = true;
            LoadedMediaTitleText.Text = "LOADED VIDEO • STOPPED";
            LoadedMediaDetailText.Text =
                "At beginning • PLAY starts again • LIVE returns to the camera";
            UpdateLoadedVideoTimeDisplay(TimeSpan.Zero, force: true);
            SetCaptureStatus("LOAD video — " + fileName + " — STOPPED at 00:00:00");
            StatusMessageText.Text =
                "Loaded-video playback stopped at the beginning; press PLAY to restart.";
            SynchronizeInspectionWindow("LOADED VIDEO STOPPED");
        }
        catch (OperationCanceledException)
            when (_windowLifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _loadedMediaPlaybackPaused = false;
            _loadedMediaPlaybackStopped = true;
            SetCaptureStatus("STOP failed: " + ex.Message);
            StatusMessageText.Text = "Playback stopped, but the first frame could not be restored.";
        }
        finally
        {
            _loadedMediaOperationInProgress = false;
            CaptureLoadButton.IsEnabled = !_captureSaveInProgress;
            UpdateLoadedVideoControlState();
        }
    }
}
