/*
 * Enumerates the reader editions and the outcomes a fingerprint verification can report.
 */
namespace DALLELIA.HN212;

public enum Edition { HN212, HN212_PLUS }

public enum FingerStatus
{
    NotSupported, CaptureOnly, Matched, NotMatched, Spoof, Timeout, BadQuality, Canceled, Error
}
