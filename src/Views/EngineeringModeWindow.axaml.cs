/*
 * Cancels the window's token and any running operation, then waits for that operation to end,
 * ignoring its failures.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace PelveNex.Views;

public partial class EngineeringModeWindow : Window
{
    private async Task CloseWhenIdleAsync()
    {
        if (!_windowCancellation.IsCancellationRequested)
        {
            _windowCancellation.Cancel();
        }

        try
        {
            // A disposed source makes Cancel throw, which is ignored.
            _activeOperationCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // The local ensures the checked task is the awaited one.
        var activeOperation = _activeOperationTask;
        if (activeOperation is null)
        {
            return;
        }

        try
        {
            // Resumes on the captured context, normally the UI thread.
            await activeOperation.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }
}
