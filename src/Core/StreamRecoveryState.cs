namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Where a stream is in recovering from errors.
    /// </summary>
    public enum StreamRecoveryState
    {
        /// <summary>No recovery under way: the stream is new or plays (RecoveryData's reset state).</summary>
        None,
        /// <summary>The same state as None, under the name that readers of a playing stream use.</summary>
        Streaming = None,
        /// <summary>An error was seen; the stream may have stopped.</summary>
        PotentialFailureDetected,
        /// <summary>A recovery is scheduled or running.</summary>
        Recovering,
        /// <summary>The stream was re-added while recovering.</summary>
        RecoveryAttempted,
        /// <summary>The stream is being deleted; it is not recovered any more.</summary>
        Unrecoverable,
    }
}
