/*
 * Holds one locale's parsed help manual: a document carries its window title, subtitle, chrome
 * labels and an ordered list of chapters, each with an id, a title and paragraphs. Every property
 * starts with an English default or an empty value.
 */
using System.Collections.Generic;

namespace PelveNex.Models;

/// <summary>Parsed user help manual for one locale.</summary>
public sealed class HelpDocument
{
    public string Locale { get; set; } = "en";

    public string LanguageName { get; set; } = "English";

    public string WindowTitle { get; set; } = "UM Viewer — Help";

    public string Subtitle { get; set; } = "SolveMex USB Microscope for Linux";

    public HelpLabels Labels { get; set; } = new();

    public List<HelpChapter> Chapters { get; set; } = new();
}

/// <summary>UI copy for the help window chrome.</summary>
public sealed class HelpLabels
{
    public string Chapters { get; set; } = "Chapters";

    public string Language { get; set; } = "Language";

    public string Previous { get; set; } = "Previous";

    public string Next { get; set; } = "Next";

    public string Close { get; set; } = "Close";
}

public sealed class HelpChapter
{
    /// <summary>
    /// Starts empty rather than null when a chapter is built without one.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public List<string> Paragraphs { get; set; } = new();
}
