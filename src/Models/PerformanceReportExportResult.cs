/*
 * Export outcome: success flag, path, and an optional error that defaults to null.
 */
namespace PelveNex.Models;

public sealed record PerformanceReportExportResult(
    bool Succeeded,
    string Path,
    string Error = null);
