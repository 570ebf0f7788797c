// Stand-in for libTucson (the decoder client library): status reports a decoder fills in (getStatus, getGroupStatus).
namespace libTucson
{
    using System.Collections.Generic;

    /// <summary>What a decoder runs: its firmware version, the handles of its videos and graphic layers.</summary>
    public class TombstoneStatus
    {
        public string SysVersion { get; set; }
        public List<uint> VideoHandleList { get; set; }
        public List<uint> LayerHandleList { get; set; }
        public List<uint> AudioHandleList { get; set; }
        /// <summary>Number of video player processes running, including ones not (or no longer) in VideoHandleList.</summary>
        public int VideoStreamCount { get; set; }
    }

    /// <summary>The videos a decoder plays as a group (groupVideo* commands).</summary>
    public class TombstoneGroupStatus
    {
        public List<uint> VideoHandleList { get; set; }
    }
}
