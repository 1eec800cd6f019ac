/*
 * Outcomes stored on history entries; Running marks a run still in progress.
 */
namespace TaltaVio.Core;

public enum PlaybackResult
{
    Running, Completed, SkippedConflict, MissedWhileSuspended, FileUnavailable,
    AudioDeviceUnavailable, SpotifyPauseFailed, PlaybackFailed, Interrupted, Cancelled
}
