/*
 * Immutable records carry a soundtrack operation's byte and track progress, an imported pack's
 * details, and a validity summary with optional import details.
 */
namespace Companion.Launcher.Windows;

public sealed record SoundtrackProgress(
    string Phase,
    string FileName,
    long BytesCompleted,
    long TotalBytes,
    int TracksCompleted,
    int TotalTracks);

public sealed record SoundtrackImportResult(
    string PackDirectory,
    string TrackPrefix,
    int TrackCount,
    long TotalBytes,
    string Sha256,
    string CatalogId,
    bool AlreadyInstalled = false);

/// <summary>
/// Result defaults to null, so a status may carry no import details.
/// </summary>
public sealed record SoundtrackStatus(
    bool IsValid,
    string Summary,
    SoundtrackImportResult? Result = null);
