/*
 * Enumerates five ways of showing a reference image against a live view.
 */
namespace PelveNex.Services;

public enum ComparePresentationMode
{
    Reference,
    Live,
    Split,
    Mix,
    Blink
}
