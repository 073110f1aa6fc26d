/*
 * Holds recognized text with the engine's availability, a message and diagnostic text.
 */
namespace PelveNex.Services;

public sealed record TextRecognitionResult(
    string Text,
    bool EngineAvailable,
    string Message,
    string Diagnostic)
{
    /// <summary>
    /// Gives empty text, engine marked unavailable, and no diagnostic.
    /// </summary>
    public static TextRecognitionResult Unavailable(string message)
    {
        return new TextRecognitionResult(string.Empty, false, message, null);
    }
}
