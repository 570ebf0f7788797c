/*
 * Stands in for a TombstoneInterface with no unit behind it. Most commands go through
 * DoStubbedAction, which logs the calling member and returns UNIT_STATUS_OK without doing
 * anything. The add calls for video, audio and export go through DoAddAction, which raises a
 * per-kind process count and hands out the next value of one handle counter shared by all three
 * kinds; the matching delete calls lower that count. connectReq and videoAdd emulate the unit's
 * asynchronous events by starting a background task that waits, then calls the listener stored by
 * RegisterEventListener. When no listener is held as that delay ends, the event is not sent. The
 * methods that return response objects log a fixed message and return a response built only from
 * the OK status.
 */
namespace Dranetia.Phoenix.UI.Tucson.Core
{
    using System;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Common;
    using Functional.Option;
    using Interfaces.Log;
    using libTucson;
    using libTucson.Responses;
    using Phoenix.UI.Tucson.Properties;
    using Dranetia.Phoenix.DataTypes.NetSDK;
    using Dranetia.Phoenix.DataTypes.Streaming;
    using Status = libTucson.utils.Status;
    using TombstoneGroupStatus = libTucson.TombstoneGroupStatus;
    using TombstoneInterface = libTucson.TombstoneInterface;
    using TombstoneStatus = libTucson.TombstoneStatus;
    using VideoGetInfoResponse = libTucson.Responses.VideoGetInfoResponse;
    using VideoSnapshotResponse = libTucson.Responses.VideoSnapshotResponse;
    using VideoStatsResponse = libTucson.Responses.VideoStatsResponse;

    /// <summary>
    /// Fake TombstoneInterface that doesn't actually talk to the unit.
    /// </summary>
    public class FakeTombstoneInterface : libTucson.TombstoneInterface
    {
        /// <summary>
        /// Receives the debug lines written by every stubbed call, plus the error line from
        /// FtpSetPassword.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// None until RegisterEventListener runs and None again after UnregisterEventListener; the
        /// background tasks read it when their delay ends, not when they are scheduled, so a
        /// listener registered during the delay still gets the event.
        /// </summary>
        private Option<TombstoneEventInterface> _tombstoneEventInterface;
        /// <summary>
        /// Shared by video, audio and export adds and post-incremented, so a fresh fake returns
        /// handles 0, 1, 2 and so on in call order across all kinds; as a uint it wraps from
        /// 4294967295 back to 0.
        /// </summary>
        private uint _handleCounter;
        /// <summary>
        /// Process counts per kind, raised in DoAddAction and lowered by the matching delete; they
        /// are read only by the debug line DoAddAction writes.
        /// </summary>
        private uint _videoProcs;
        private uint _audioProcs;
        private uint _exportProcs;

        /// <inheritdoc/>
        public bool UsesFtps { get; }

        /// <inheritdoc/>
        public FakeTombstoneInterface(ILogger logger)
        {
            this._logger = logger;
        }

        /// <inheritdoc />
        public Status connectReq()
        {
            // The status is taken and returned right away, so the caller sees connectReq return
            // before OnConnected arrives about 100 ms later on a thread-pool thread.
            var result = this.DoStubbedAction();
            Task.Run(
                async () =>
                {
                    // fake like it happens asynchronously.
                    await Task.Delay(millisecondsDelay: 100);
                    // Only the some branch does any work; it runs on the background task's thread,
                    // not the caller's.
                    this._tombstoneEventInterface.Match(
                        none: null,
                        some: tei =>
                        {
                            // Send OnConnected with arbitrary IP and timestamp.
                            tei.OnConnected(new IPAddress(new byte[] { 127, 0, 0, 1 }), timestamp: 123);
                        });
                });

            return result;
        }

        /// <inheritdoc />
        public Status disconnectReq()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status RegisterEventListener(TombstoneEventInterface tei)
        {
            // Replaces any listener held before; only one listener is kept at a time.
            this._tombstoneEventInterface = Option.Create(tei);
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status UnregisterEventListener()
        {
            // Events whose delay ends after this point find no listener and are not sent.
            this._tombstoneEventInterface = Option.None;
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status Lock()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status Unlock()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status ForceUnlock()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status ClearConfig()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public ProcessAddResponse videoAdd(libTucson.StreamSettings.StreamSettings settings)
        {
            // The response is created before the task starts, and the task captures it, so the Out
            // event carries the same handle the caller receives.
            var response = this.DoAddAction(ref _videoProcs);

            Task.Run(
                async () =>
                {
                    // Delay sending the "video out" event to emulate what happens in a real unit
                    await Task.Delay(millisecondsDelay: Settings.Default.FakeTombstoneVideoOutDelayMillis);
                    this._tombstoneEventInterface.Match(
                        none: null,
                        some: tei =>
                            {
                                // inform tombstone interface their stream have established.
                                tei.OnVideoEvent(url: "out", type: libTucson.utils.VideoEvent.Out, handle: response.NewProcessHandle.Value);
                            });
                });
            return response;
        }

        /// <inheritdoc />
        public Status videoModify(uint streamHandle, Int32Rect windowRect)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoModify(uint streamHandle, Int32Rect windowRect, Rect videoCrop)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoOverlay(
            uint streamHandle,
            bool shoulddisplay,
            int rightmargin,
            uint textrgb,
            uint bkgndrgb,
            float opacity,
            string timeformat)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoDelete(uint streamHandle)
        {
            // Lowers the video count without checking which handle is passed.
            _videoProcs--;
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoPlay(uint streamHandle, long anchor, long initiate, double speed)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoSetLowLatencyMode(uint streamHandle, bool isLowLatency)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoPause(uint streamHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public VideoGetInfoResponse videoGetInfo(uint streamHandle)
        {
            // Logs a fixed message instead of caller details and returns a response carrying only
            // the OK status.
            var response = new VideoGetInfoResponse(libTucson.utils.Status.UNIT_STATUS_OK);
            this._logger.Debug("Fake videoGetInfo");
            return response;
        }

        /// <inheritdoc />
        public VideoStatsResponse videoGetStats(uint streamHandle)
        {
            var response = new VideoStatsResponse(libTucson.utils.Status.UNIT_STATUS_OK);
            this._logger.Debug("Fake videoGetStats");
            return response;
        }

        /// <inheritdoc />
        public Status videoStepForward(uint streamHandle, long anchor)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoStepBackward(uint streamHandle, long anchor)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoRotate(uint streamHandle, int rotation)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoQueueFrames(uint streamHandle, long anchor, long initiate, double speed)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status getID(ref string name)
        {
            // The ref argument is never assigned, so the caller's string comes back unchanged next
            // to an OK status.
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public VideoSnapshotResponse videoSnapshot(uint streamHandle, uint width, uint height)
        {
            var response = new VideoSnapshotResponse(libTucson.utils.Status.UNIT_STATUS_OK);
            this._logger.Debug("Fake videoSnapshot");
            return response;
        }

        /// <inheritdoc />
        public Task<VideoSnapshotResponse> videoSnapshotAsync(CancellationToken tok, uint streamHandle, uint width, uint height)
        {
            // Completes synchronously by wrapping videoSnapshot; the cancellation token is never
            // consulted.
            return Task.FromResult(this.videoSnapshot(streamHandle, width, height));
        }

        /// <inheritdoc />
        public Status setNTPServers(string ntp1, string ntp2, string ntp3)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status setTimeZone(string tz)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status getStatus(ref TombstoneStatus ts)
        {
            // The ref status object is left as the caller passed it, so whatever the caller held
            // before is what it sees after.
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status getSystemTime(ref long msec)
        {
            // The ref time is never written, so the caller keeps its own starting value, for
            // example 0 if it began at 0.
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status getSnapshot(ref string filename)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status getGroupStatus(ref TombstoneGroupStatus tgs)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status getResolution(ref int width, ref int height)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoSetSecondary(uint streamHandle, string url)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoDeleteSecondary(uint streamHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoSetMaxToPrimary(uint videoHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoSetMaxToSecondary(uint videoHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status videoSetMaxToIFrame(uint videoHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoAdd(uint streamHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoDelete(uint streamHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoAdd(System.Collections.Generic.List<uint> streamHandles)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoDelete(System.Collections.Generic.List<uint> streamHandles)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoAddAll()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoDeleteAll()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoPlay(long anchor, long initiate, double speed)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoPause()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoStepForward(long anchor)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status groupVideoStepBackward(long anchor)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status Reboot()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status FileDownload(ref string checksum, ref string file)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status FileInstall(ref string file)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status InstallValidate()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status RestoreDefaults()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status GetSyslog(ref string filename)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status MarkSyslog()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status MarkSyslog(string customMark)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status layerAdd(int x, int y, int width, int height, ref uint layerHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status layerDelete(uint layerHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status raiseLayer(uint layerHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status graphicSet(int x, int y, int width, int height, byte[] image, uint layerHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status graphicClear(int x, int y, int width, int height, uint layerHandle)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status graphicClearSet(int clearX, int clearY, int clearWidth, int clearHeight, int setX, int setY, int setWidth, int setHeight, byte[] image, uint layerHandle)
        {
            // Passes log: false by name, so this call writes no debug line; the caller-info
            // defaults are still filled in at the call site.
            return this.DoStubbedAction(log: false);
        }

        /// <inheritdoc />
        public Status spinnerConfigure(int width, int height, byte[][] animationFrames, float frameRate)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status spinnerShow(uint streamHandle, bool isVisible)
        {
            // Like graphicClearSet, this call writes no debug line.
            return this.DoStubbedAction(log: false);
        }

        /// <inheritdoc />
        public Status videoElementCtrl(uint handle, uint elementId, byte[] data)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status desktopConnect(ushort port)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status desktopConnect(string ip, ushort port)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status desktopConnect(ushort port, string password)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status desktopConnect(string ip, ushort port, string password)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status desktopDisconnect()
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public ProcessAddResponse audioAdd(string audioUrl, global::Common.PlayState playState, bool forceTcp = false)
        {
            // Counts as an audio process and takes the next handle from the same shared counter as
            // video and export.
            return this.DoAddAction(ref _audioProcs);
        }

        /// <inheritdoc />
        public Status audioDelete(uint streamHandle)
        {
            // Lowers the audio count without checking which handle is passed.
            _audioProcs--;
            return this.DoStubbedAction();
        }

        /// <summary>
        /// The caller-info parameters are filled in at each call site, so the empty debug message
        /// still records which fake method ran; log comes last and is optional, so callers must
        /// pass it by name.
        /// </summary>
        private Status DoStubbedAction([CallerFilePath] string callerPath = "", [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0, bool log = true)
        {
            if (log)
            {
                this._logger.Debug(string.Empty, callerPath, callerMember, callerLine);
            }

            // Return OK status!
            return libTucson.utils.Status.UNIT_STATUS_OK;
        }

        /// <summary>
        /// Worked example on a fresh fake: videoAdd returns handle 0 and logs videos=1 audios=0
        /// exports=0, then ExportAdd returns handle 1 and logs exports=1. procCounter is a ref to
        /// one of the count fields, so the log line already shows the raised value.
        /// </summary>
        private ProcessAddResponse DoAddAction(ref uint procCounter, [CallerMemberName] string callerMember = "")
        {
            // Update local process count
            procCounter++;

            // Unique value for new handle in fake.
            var newHandle = _handleCounter++;

            this._logger.Debug($"Fake {callerMember}. Returning handle={newHandle}. videos={_videoProcs} audios={_audioProcs} exports={_exportProcs}");
            // The handle is wrapped with Option.Create, so NewProcessHandle holds a value for
            // callers such as ExportDecoder that read it straight after an OK status.
            return new ProcessAddResponse(libTucson.utils.Status.UNIT_STATUS_OK, Option.Create(newHandle));
        }

        /// <inheritdoc />
        public VideoGetCellInfoResponse videoGetCellInfo(uint streamHandle)
        {
            // Unlike DoStubbedAction, logs a fixed message and returns a response object carrying
            // the OK status.
            this._logger.Debug("Fake videoGetCellInfo. Returning OK status.");
            return new VideoGetCellInfoResponse(libTucson.utils.Status.UNIT_STATUS_OK);
        }

        /// <inheritdoc />
        public Status UpdateAuthentication(string authentication)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public VideoStopResponse videoStop(uint streamHandle)
        {
            // Logs a fixed message and returns a stop response carrying only the OK status.
            this._logger.Debug("Fake videoStop. Returning OK status.");
            return new VideoStopResponse(libTucson.utils.Status.UNIT_STATUS_OK);
        }

        /// <inheritdoc />
        public Status enableLiveTimestamp(uint streamHandle, bool enable)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status configureAnalyticsOverlay(uint streamHandle, bool enableMotion, bool enableDrawing)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status configureLatencyMeasurementMode(uint streamHandle, bool enable)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status NotifyPtzStartedOrStopped(uint streamHandle, bool started, long eventTimeInUSecs)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public Status FtpSetPassword(string password)
        {
            // Logs at error level rather than debug, unlike the stubbed calls, yet still returns
            // OK below.
            this._logger.Error("Attempted to set FTP password while Fake");

            // Intentionally return OK to not break workflow.
            return libTucson.utils.Status.UNIT_STATUS_OK;
        }

        /// <inheritdoc />
        public Status configureOnvifAnalyticsOverlay(
            uint streamHandle,
            bool showActiveOverlays,
            bool showBoundingBoxes,
            bool showDetectionZones,
            bool showCountingLines,
            bool showCountingLineCounts)
        {
            return this.DoStubbedAction();
        }

        /// <inheritdoc />
        public ProcessAddResponse ExportAdd(string inputFileUrl, string outputFile)
        {
            // Counts as an export process; ExportDecoder uses the returned handle as the key for
            // its receiver map.
            return this.DoAddAction(ref _exportProcs);
        }

        /// <inheritdoc />
        public Status ExportDelete(uint processHandle)
        {
            // Lowers the export count without checking which handle is passed, then returns OK
            // like the other stubs.
            _exportProcs--;
            return this.DoStubbedAction();
        }
    }
}
