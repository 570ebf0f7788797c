/*
 * Stands in for a decoder connection by implementing TombstoneInterface without any network
 * traffic. Most commands go through DoDisconnectedAction, which writes a debug entry tagged with
 * the calling member and returns ST_OK. The add commands return ST_OK with handle 0, and the info,
 * stats and snapshot queries return ST_ERR_FORMAT responses. FtpSetPassword reports an error and
 * connectReq throws. The only state is the injected logger, so no result depends on earlier calls,
 * on call order or on the handles passed in, and methods with ref parameters never assign them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Threading.Tasks;
using libTucson;
using libTucson.Responses;
using libTucson.StreamSettings;
using libTucson.utils;
using Dranetia.Phoenix.Interfaces.Log;
using Common;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// A fake tombstone interface useful when testing the UI without a Tucson library.
    /// </summary>
    public class DisconnectedTombstoneInterface : TombstoneInterface
    {
        /// <summary>
        /// Dereferenced without a null check by every method that logs, so it must be non-null;
        /// connectReq, graphicClearSet and spinnerShow are the only members that never touch it.
        /// </summary>
        private readonly ILogger _logger;

        /// <inheritdoc />
        public bool UsesFtps { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisconnectedTombstoneInterface"/> class that does not communicate with a decoder but serves as a null-object or debugging implementation.
        /// </summary>
        /// <param name="logger">The logger in which to log actions that would otherwise be decoder-speak.</param>
        public DisconnectedTombstoneInterface(ILogger logger)
        {
            // Stored as given; nothing is opened here, so the instance is usable at once and needs
            // no later setup call.
            _logger = logger;
        }

        /// <summary>
        /// Connecting is the one request that fails by exception rather than by status, so callers
        /// that try to connect must be ready to catch InvalidOperationException.
        /// </summary>
        public Status connectReq()
        {
            throw new InvalidOperationException("Cannot connect to DisconnectedTombstoneInterface");
        }

        public Status disconnectReq()
        {
            // Disconnecting succeeds even though connecting never can, because
            // DoDisconnectedAction returns ST_OK unconditionally.
            return DoDisconnectedAction();
        }

        /// <summary>
        /// The listener is not stored, so no event ever reaches tei from this instance, and
        /// UnregisterEventListener succeeds whether or not one was registered.
        /// </summary>
        public Status RegisterEventListener(TombstoneEventInterface tei)
        {
            return DoDisconnectedAction();
        }

        public Status UnregisterEventListener()
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// No lock state is kept: Lock, Unlock and ForceUnlock all report ST_OK in any order,
        /// including Unlock without a prior Lock.
        /// </summary>
        public Status Lock()
        {
            return DoDisconnectedAction();    
        }

       public Status Unlock()
        {
           return DoDisconnectedAction();    
        }

        public Status ForceUnlock()
        {
            return DoDisconnectedAction();    
        }

        public Status ClearConfig()
        {
            return DoDisconnectedAction();    
        }

        public ProcessAddResponse videoAdd(StreamSettings settings)
        {
            // Returns handle 0 from DoVideoAddAction; that handle works with every stream method
            // here because none of them reads its handle argument.
            return DoVideoAddAction();
        }

        public Status videoModify(uint streamHandle, Int32Rect windowRect)
        {
            return DoDisconnectedAction();    
        }

        public Status videoModify(uint streamHandle, Int32Rect windowRect, Rect videoCrop)
        {
            return DoDisconnectedAction();    
        }

        public Status videoOverlay(uint streamHandle, bool shoulddisplay, int rightmargin, uint textrgb, uint bkgndrgb,
            float opacity, string timeformat)
        {
            return DoDisconnectedAction();    
        }

        public Status videoDelete(uint streamHandle)
        {
            return DoDisconnectedAction();    
        }

        public Status videoPlay(uint streamHandle, long anchor, long initiate, double speed)
        {
            return DoDisconnectedAction();    
        }

        public Status videoSetLowLatencyMode(uint streamHandle, bool isLowLatency)
        {
            return DoDisconnectedAction();    
        }

        public Status videoPause(uint streamHandle)
        {
            return DoDisconnectedAction();    
        }

        /// <summary>
        /// Unlike the command methods, queries that would return decoder data answer with
        /// ST_ERR_FORMAT, so a status check can tell this empty response apart from a real one.
        /// </summary>
        public VideoGetInfoResponse videoGetInfo(uint streamHandle)
        {
            var resp = new VideoGetInfoResponse(Status.ST_ERR_FORMAT);
            _logger.Debug("Disconnected videoGetInfo");
            return resp;
        }

        /// <summary>
        /// Same ST_ERR_FORMAT answer as videoGetInfo, with its own debug text so the entry shows
        /// which query was made.
        /// </summary>
        public VideoStatsResponse videoGetStats(uint streamHandle)
        {
            var resp = new VideoStatsResponse(Status.ST_ERR_FORMAT);
            _logger.Debug("Disconnected videoGetStats");
            return resp;
        }

        public Status videoStepForward(uint streamHandle, long anchor)
        {
            return DoDisconnectedAction();    
        }

        public Status videoStepBackward(uint streamHandle, long anchor)
        {
            return DoDisconnectedAction();    
        }

        public Status videoRotate(uint streamHandle, int rotation)
        {
            return DoDisconnectedAction();    
        }

        public Status videoQueueFrames(uint streamHandle, long anchor, long initiate, double speed)
        {
            return DoDisconnectedAction();    
        }

        /// <summary>
        /// Returns ST_OK but leaves name untouched; a caller that passes null gets null back
        /// despite the success status.
        /// </summary>
        public Status getID(ref string name)
        {
            return DoDisconnectedAction();    
        }

        /// <summary>
        /// Built from the status alone, so the response comes back with ST_ERR_FORMAT; width and
        /// height are not used.
        /// </summary>
        public VideoSnapshotResponse videoSnapshot(uint streamHandle, uint width, uint height)
        {
            var resp = new VideoSnapshotResponse(Status.ST_ERR_FORMAT);
            _logger.Debug("Disconnected videoSnapshot");
            return resp;
        }

        /// <summary>
        /// Completes synchronously by wrapping videoSnapshot's result in an already finished task;
        /// the token is not consulted, so cancelling has no effect.
        /// </summary>
        public Task<VideoSnapshotResponse> videoSnapshotAsync(System.Threading.CancellationToken tok, uint streamHandle, uint width, uint height)
        {
            return Task.FromResult(videoSnapshot(streamHandle, width, height));
        }

        public Status setNTPServers(string ntp1, string ntp2, string ntp3)
        {
            return DoDisconnectedAction();    
        }

        public Status setTimeZone(string tz)
        {
            return DoDisconnectedAction();    
        }

        /// <summary>
        /// ts keeps whatever the caller passed in while ST_OK is returned, so success here does not
        /// mean the status was filled.
        /// </summary>
        public Status getStatus(ref TombstoneStatus ts)
        {
            return DoDisconnectedAction();    
        }

        /// <summary>
        /// msec is left as passed; a caller that starts with 0 still has 0 after the ST_OK result.
        /// </summary>
        public Status getSystemTime(ref long msec)
        {
            return DoDisconnectedAction();    
        }

        public Status getSnapshot(ref string filename)
        {
            return DoDisconnectedAction();    
        }

        public Status getGroupStatus(ref TombstoneGroupStatus tgs)
        {
            return DoDisconnectedAction();    
        }

        /// <summary>
        /// width and height are not written; a caller that sets both to 0 gets 0 by 0 back with an
        /// ST_OK status.
        /// </summary>
        public Status getResolution(ref int width, ref int height)
        {
            return DoDisconnectedAction();    
        }

        public Status videoSetSecondary(uint streamHandle, string url)
        {
            return DoDisconnectedAction();    
        }

        public Status videoDeleteSecondary (uint streamHandle)
        {
            return DoDisconnectedAction();
        }

        public Status videoSetMaxToPrimary(uint videoHandle)
        {
            return DoDisconnectedAction();
        }
        public Status videoSetMaxToSecondary(uint videoHandle)
        {
            return DoDisconnectedAction();
        }

        public Status videoSetMaxToIFrame(uint videoHandle)
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// Group membership is not tracked: adding or deleting one handle, a list or all handles
        /// succeeds regardless of what was added before.
        /// </summary>
        public Status groupVideoAdd(uint streamHandle)
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoDelete(uint streamHandle)
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoAdd(List<uint> streamHandles)
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoDelete(List<uint> streamHandles)
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoAddAll()
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoDeleteAll()
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoPlay(long anchor, long initiate, double speed)
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoPause()
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoStepForward(long anchor)
        {
            return DoDisconnectedAction();
        }

        public Status groupVideoStepBackward(long anchor)
        {
            return DoDisconnectedAction();
        }

        public Status Reboot()
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// Neither checksum nor file is assigned, so both keep their incoming values after the
        /// ST_OK result.
        /// </summary>
        public Status FileDownload(ref string checksum, ref string file)
        {
            return DoDisconnectedAction();
        }

        public Status FileInstall(ref string file)
        {
            return DoDisconnectedAction();
        }

        public Status InstallValidate()
        {
            return DoDisconnectedAction();
        }

        public Status RestoreDefaults()
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// filename stays as the caller passed it, so no log file name is produced even though the
        /// status is ST_OK.
        /// </summary>
        public Status GetSyslog(ref string filename)
        {
            return DoDisconnectedAction();
        }

        public Status MarkSyslog()
        {
            return DoDisconnectedAction();
        }

        public Status MarkSyslog(string customMark)
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// layerHandle is not assigned; passing 0 returns ST_OK with layerHandle still 0, and
        /// layerDelete or raiseLayer accept it like any other value.
        /// </summary>
        public Status layerAdd(int x, int y, int width, int height, ref uint layerHandle)
        {
            return DoDisconnectedAction();
        }

        public Status layerDelete(uint layerHandle)
        {
            return DoDisconnectedAction();
        }

        public Status raiseLayer(uint layerHandle)
        {
            return DoDisconnectedAction();
        }

        public Status graphicSet(int x, int y, int width, int height, byte[] image, uint layerHandle)
        {
            return DoDisconnectedAction();
        }

        public Status graphicClear(int x, int y, int width, int height, uint layerHandle)
        {
            return DoDisconnectedAction();
        }

        public Status graphicClearSet(int clearX, int clearY, int clearWidth, int clearHeight, int setX, int setY, int setWidth, int setHeight, byte[] image, uint layerHandle)
        {
            // Logging is turned off here and in spinnerShow because these are called often enough
            // to flood the log.
            return DoDisconnectedAction(log:false);            
        }

        /// <summary>
        /// The animation frames are not kept, so a later spinnerShow has nothing configured behind
        /// it and still reports ST_OK.
        /// </summary>
        public Status spinnerConfigure(int width, int height, byte[][] animationFrames, float frameRate)
        {
            return DoDisconnectedAction();
        }

        public Status spinnerShow(uint streamHandle, bool isVisible)
        {
            // log is passed by name so the three caller-info parameters before it keep their
            // compiler-supplied values.
            return DoDisconnectedAction(log:false);
        }

        public Status videoElementCtrl(uint handle, uint elementId, byte[] data)
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// All four desktopConnect overloads ignore their address, port and password and report
        /// ST_OK.
        /// </summary>
        public Status desktopConnect(ushort port)
        {
            return DoDisconnectedAction();
        }

        public Status desktopConnect(string ip, ushort port)
        {
            return DoDisconnectedAction();
        }

        public Status desktopConnect(ushort port, string password)
        {
            return DoDisconnectedAction();
        }

        public Status desktopConnect(string ip, ushort port, string password)
        {
            return DoDisconnectedAction();
        }

        public Status desktopDisconnect()
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// Like videoAdd, hands back handle 0 through DoAudioAddAction, and audioDelete accepts
        /// that or any other handle.
        /// </summary>
        public ProcessAddResponse audioAdd(string audioUrl, PlayState playState, bool forceTcp)
        {
            return DoAudioAddAction();
        }

        public Status audioDelete(uint streamHandle)
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// The three caller-info parameters are filled in by the compiler from the calling method,
        /// so callers must omit them; a call from Reboot, for example, logs member Reboot with that
        /// call's file and line. The message itself is empty, so the forwarded file, member and
        /// line are what identify the request in the entry.
        /// </summary>
        private Status DoDisconnectedAction([CallerFilePath]string callerPath = "", [CallerMemberName]string callerMember = "", [CallerLineNumber]int callerLine = 0, bool log = true)
        {
            // When log is false nothing is written, but the status returned is still ST_OK.
            if (log)
            {
                _logger.Debug(string.Empty, callerPath, callerMember, callerLine);
            }
            return Status.ST_OK;
        }

        /// <summary>
        /// Handle 0 is fixed for every call, so two video adds return the same handle.
        /// </summary>
        private ProcessAddResponse DoVideoAddAction()
        {
            _logger.Debug("Disconnected videoAdd. Returning handle=0.");
            return new ProcessAddResponse(Status.ST_OK, 0);
        }

        private ProcessAddResponse DoAudioAddAction()
        {
            _logger.Debug("Disconnected audioAdd. Returning handle=0.");
            return new ProcessAddResponse(Status.ST_OK, 0);
        }
        
        /// <summary>
        /// Used only by ExportAdd; like the video and audio variants it reports success with handle
        /// 0.
        /// </summary>
        private ProcessAddResponse DoExportAddAction()
        {
            _logger.Debug("Disconnected ExportAdd. Returning handle=0.");
            return new ProcessAddResponse(Status.ST_OK, 0);
        }

        /// <summary>
        /// Unlike videoGetInfo, this query succeeds with ST_OK, and it logs its own message instead
        /// of going through DoDisconnectedAction.
        /// </summary>
        public VideoGetCellInfoResponse videoGetCellInfo(uint streamHandle)
        {
            _logger.Debug("Disconnected videoGetCellInfo. Returning OK status.");
            return new VideoGetCellInfoResponse(Status.ST_OK);
        }

        public Status UpdateAuthentication(string authentication)
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// Answers ST_OK directly rather than through DoDisconnectedAction, so its entry carries
        /// this fixed text instead of an empty message.
        /// </summary>
        public VideoStopResponse videoStop(uint streamHandle)
        {
            _logger.Debug("Disconnected videoStop. Returning OK status.");
            return new VideoStopResponse(Status.ST_OK);
        }

        public Status enableLiveTimestamp(uint streamHandle, bool enable)
        {
            return DoDisconnectedAction();
        }

        public Status configureAnalyticsOverlay(uint streamHandle, bool enableMotion, bool enableDrawing)
        {
            return DoDisconnectedAction();
        }

        public Status configureLatencyMeasurementMode(uint streamHandle, bool enable)
        {
            return DoDisconnectedAction();
        }

        public Status NotifyPtzStartedOrStopped(uint streamHandle, bool started, long eventTimeInUSecs)
        {
            return DoDisconnectedAction();
        }

        /// <summary>
        /// Unlike the other setters, it logs at error level and returns ST_ERR_FORMAT, so a
        /// password change is never reported as done while disconnected.
        /// </summary>
        public Status FtpSetPassword(string password)
        {
            _logger.Error("Attempted to set FTP password while disconnected");
            return Status.ST_ERR_FORMAT;
        }

        public Status configureOnvifAnalyticsOverlay(uint streamHandle, bool showActiveOverlays, bool showBoundingBoxes, bool showDetectionZones, bool showCountingLines, bool showCountingLineCounts)
        {
            return DoDisconnectedAction();
        }

        public ProcessAddResponse ExportAdd(string inputFileUrl, string outputFile)
        {
            // Returns handle 0 through DoExportAddAction; ExportDelete accepts that handle like
            // any other.
            return DoExportAddAction();
        }

        /// <summary>
        /// Ignores processHandle and reports ST_OK, so deleting an export that was never added also
        /// succeeds.
        /// </summary>
        public Status ExportDelete(uint processHandle)
        {
            return DoDisconnectedAction();
        }
    }
}
