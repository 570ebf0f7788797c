// Stand-in for libTucson (the decoder client library): the connection to one decoder. Commands return the decoder's
// Status; events come back on the registered TombstoneEventInterface.
namespace libTucson
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using libTucson.Responses;
    using libTucson.utils;

    /// <summary>
    /// Commands to one decoder (system port of one address). Handles returned by the add commands name the decoder's
    /// processes (videos, audios, exports); layer handles name its graphic layers.
    /// </summary>
    public interface TombstoneInterface
    {
        /// <summary>Whether file transfers to this decoder use FTPS instead of plain FTP.</summary>
        bool UsesFtps { get; }
        Status connectReq();
        Status disconnectReq();
        Status RegisterEventListener(TombstoneEventInterface tei);
        Status UnregisterEventListener();
        Status Lock();
        Status Unlock();
        Status ForceUnlock();
        Status ClearConfig();
        ProcessAddResponse videoAdd(StreamSettings.StreamSettings settings);
        Status videoModify(uint streamHandle, Int32Rect windowRect);
        Status videoModify(uint streamHandle, Int32Rect windowRect, Rect videoCrop);
        Status videoOverlay(uint streamHandle, bool shoulddisplay, int rightmargin, uint textrgb, uint bkgndrgb, float opacity, string timeformat);
        Status videoDelete(uint streamHandle);
        Status videoPlay(uint streamHandle, long anchor, long initiate, double speed);
        Status videoSetLowLatencyMode(uint streamHandle, bool isLowLatency);
        Status videoPause(uint streamHandle);
        VideoGetInfoResponse videoGetInfo(uint streamHandle);
        VideoStatsResponse videoGetStats(uint streamHandle);
        Status videoStepForward(uint streamHandle, long anchor);
        Status videoStepBackward(uint streamHandle, long anchor);
        Status videoRotate(uint streamHandle, int rotation);
        Status videoQueueFrames(uint streamHandle, long anchor, long initiate, double speed);
        Status getID(ref string name);
        VideoSnapshotResponse videoSnapshot(uint streamHandle, uint width, uint height);
        Task<VideoSnapshotResponse> videoSnapshotAsync(CancellationToken tok, uint streamHandle, uint width, uint height);
        Status setNTPServers(string ntp1, string ntp2, string ntp3);
        Status setTimeZone(string tz);
        Status getStatus(ref TombstoneStatus ts);
        Status getSystemTime(ref long msec);
        Status getSnapshot(ref string filename);
        Status getGroupStatus(ref TombstoneGroupStatus tgs);
        Status getResolution(ref int width, ref int height);
        Status videoSetSecondary(uint streamHandle, string url);
        Status videoDeleteSecondary(uint streamHandle);
        Status videoSetMaxToPrimary(uint videoHandle);
        Status videoSetMaxToSecondary(uint videoHandle);
        Status videoSetMaxToIFrame(uint videoHandle);
        Status groupVideoAdd(uint streamHandle);
        Status groupVideoDelete(uint streamHandle);
        Status groupVideoAdd(List<uint> streamHandles);
        Status groupVideoDelete(List<uint> streamHandles);
        Status groupVideoAddAll();
        Status groupVideoDeleteAll();
        Status groupVideoPlay(long anchor, long initiate, double speed);
        Status groupVideoPause();
        Status groupVideoStepForward(long anchor);
        Status groupVideoStepBackward(long anchor);
        Status Reboot();
        Status FileDownload(ref string checksum, ref string file);
        Status FileInstall(ref string file);
        Status InstallValidate();
        Status RestoreDefaults();
        Status GetSyslog(ref string filename);
        Status MarkSyslog();
        Status MarkSyslog(string customMark);
        Status layerAdd(int x, int y, int width, int height, ref uint layerHandle);
        Status layerDelete(uint layerHandle);
        Status raiseLayer(uint layerHandle);
        Status graphicSet(int x, int y, int width, int height, byte[] image, uint layerHandle);
        Status graphicClear(int x, int y, int width, int height, uint layerHandle);
        Status graphicClearSet(int clearX, int clearY, int clearWidth, int clearHeight, int setX, int setY, int setWidth, int setHeight, byte[] image, uint layerHandle);
        Status spinnerConfigure(int width, int height, byte[][] animationFrames, float frameRate);
        Status spinnerShow(uint streamHandle, bool isVisible);
        Status videoElementCtrl(uint handle, uint elementId, byte[] data);
        Status desktopConnect(ushort port);
        Status desktopConnect(string ip, ushort port);
        Status desktopConnect(ushort port, string password);
        Status desktopConnect(string ip, ushort port, string password);
        Status desktopDisconnect();
        ProcessAddResponse audioAdd(string audioUrl, global::Common.PlayState playState, bool forceTcp);
        Status audioDelete(uint streamHandle);
        VideoGetCellInfoResponse videoGetCellInfo(uint streamHandle);
        Status UpdateAuthentication(string authentication);
        VideoStopResponse videoStop(uint streamHandle);
        Status enableLiveTimestamp(uint streamHandle, bool enable);
        Status configureAnalyticsOverlay(uint streamHandle, bool enableMotion, bool enableDrawing);
        Status configureLatencyMeasurementMode(uint streamHandle, bool enable);
        Status NotifyPtzStartedOrStopped(uint streamHandle, bool started, long eventTimeInUSecs);
        Status FtpSetPassword(string password);
        Status configureOnvifAnalyticsOverlay(uint streamHandle, bool showActiveOverlays, bool showBoundingBoxes, bool showDetectionZones, bool showCountingLines, bool showCountingLineCounts);
        ProcessAddResponse ExportAdd(string inputFileUrl, string outputFile);
        Status ExportDelete(uint processHandle);
    }
}
