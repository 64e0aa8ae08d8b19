using System.Collections.Generic;

namespace Jalleren.Platform.Reporting;

/// <summary>The built report. Notes are what could not be
/// attached.</summary>
public sealed record ReportResult(
    string Zip,
    IReadOnlyList<string> Entries,
    IReadOnlyList<string> Notes,
    string ReportText);
