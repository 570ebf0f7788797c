// Stand-in for libTucson (the decoder client library): a connection to a stand-in decoder (StandInDecoder), which
// answers every command from the state it keeps and raises events on the registered listener from pool threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using libTucson.Errors;
using libTucson.Iptz;
using libTucson.Responses;
using libTucson.utils;
using PlayState = global::Common.PlayState;

namespace libTucson.Device
{
    /// <summary>
    /// One client's session with a decoder. Commands before connectReq, after disconnectReq or while the decoder reboots
    /// return DISCONNECTED; unknown handles give NOT_FOUND. The status, audio and export calls answer in the STATUS_*
    /// codes instead (see <see cref="StatusCode(Status)"/>).
    /// </summary>
    public sealed class StandInConnection : TombstoneInterface
    {
        private const Status OK = Status.UNIT_STATUS_OK;
        private static int _lastPort = 49151;
        private readonly StandInDecoder _decoder;
        private readonly Tucson _tucson;
        private readonly object _eventSync = new object();
        private Task _events = Task.CompletedTask;
        private TombstoneEventInterface _listener;
        private bool _sessionOpen;
        private bool _ended;

        internal StandInConnection(StandInDecoder decoder, Tucson tucson)
        {
            _decoder = decoder;
            _tucson = tucson;
            Port = Interlocked.Increment(ref _lastPort);
            lock (decoder)
            {
                decoder.Connections.Add(this);
            }
        }

        /// <summary>The station's port of this session, reported with OnLocked/OnUnlocked.</summary>
        public int Port { get; }

        /// <summary>The stand-in's FTP service is plain FTP.</summary>
        public bool UsesFtps => false;

        /// <summary>Connected (connectReq) and not ended; it stays so across a reboot.</summary>
        internal bool IsSessionOpen => _sessionOpen && !_ended;

        /// <summary>Queues an event for the listener; events run in order on pool threads.</summary>
        internal void Raise(Action<TombstoneEventInterface> raise)
        {
            lock (_eventSync)
            {
                _events = _events.ContinueWith(_ =>
                {
                    var listener = _listener;
                    if (listener != null && !_ended)
                    {
                        raise(listener);
                    }
                }, TaskScheduler.Default);
            }
        }

        internal void RaiseConnected() => Raise(l => l.OnConnected(_decoder.Address, (int)(StandInDecoder.NowMs / 1000)));

        /// <summary>Queued with the connection's events, so the library hears of the loss before OnDisconnected.</summary>
        internal void RaiseConnectionLost() => Raise(_ => _tucson.Listener?.OnConnectionLost(this));

        /// <summary>Ends the session for good (RemoveTombstone, Destruct): its lock is released.</summary>
        internal void End()
        {
            lock (_decoder)
            {
                ReleaseLock();
                _ended = true;
                _decoder.Connections.Remove(this);
            }
        }

        public Status connectReq()
        {
            lock (_decoder)
            {
                if (_ended)
                {
                    return Status.DISCONNECTED;
                }
                _sessionOpen = true;
                _decoder.Log($"Client port {Port} connected");
                // While the decoder reboots, OnConnected comes when it is up again.
                if (_decoder.IsUp)
                {
                    RaiseConnected();
                }
                return OK;
            }
        }

        public Status disconnectReq() => Do(() =>
        {
            ReleaseLock();
            _sessionOpen = false;
            _decoder.Log($"Client port {Port} disconnected");
            return OK;
        });

        public Status RegisterEventListener(TombstoneEventInterface tei)
        {
            _listener = tei;
            return tei == null ? Status.STATUS_NUL_PTR : OK;
        }

        public Status UnregisterEventListener()
        {
            _listener = null;
            return OK;
        }

        /// <summary>Takes the decoder's lock: ALREADY_LOCKED if this session holds it, STATUS_IN_USE if another does.</summary>
        public Status Lock() => Do(() =>
        {
            if (_decoder.LockHolder != null)
            {
                return _decoder.LockHolder == this ? Status.ALREADY_LOCKED : Status.STATUS_IN_USE;
            }
            _decoder.LockHolder = this;
            _decoder.Log($"Locked by client port {Port}");
            Broadcast(l => l.OnLocked(IPAddress.Loopback, Port));
            return OK;
        });

        public Status Unlock() => Do(() =>
            _decoder.LockHolder == null ? Status.INVALID_STATE : _decoder.LockHolder != this ? Status.STATUS_IN_USE : ReleaseLock());

        public Status ForceUnlock() => Do(() => _decoder.LockHolder == null ? OK : _decoder.LockHolder.ReleaseLock());

        public Status ClearConfig() => Set(() =>
        {
            _decoder.ClearProcesses();
            _decoder.Log("Configuration cleared");
        });

        public Status RestoreDefaults() => Set(_decoder.RestoreDefaults);

        public Status Reboot() => Set(_decoder.Reboot);

        #region Videos

        /// <summary>Starts a video; Out follows when its first frame shows.</summary>
        public ProcessAddResponse videoAdd(StreamSettings.StreamSettings settings) => Add(!string.IsNullOrEmpty(settings?.Uri), handle =>
        {
            var video = new StandInVideo(handle, settings, this);
            _decoder.Videos.Add(handle, video);
            _decoder.Log($"Video {handle} added: {settings.Uri}");
            StartVideo(handle);
            RaiseTimestamps(video);
        });

        public Status videoModify(uint streamHandle, Int32Rect windowRect) => SetVideo(streamHandle, v =>
        {
            v.Region = windowRect;
            v.Crop = null;
        });

        public Status videoModify(uint streamHandle, Int32Rect windowRect, Rect videoCrop) => SetVideo(streamHandle, v =>
        {
            v.Region = windowRect;
            v.Crop = videoCrop;
        });

        public Status videoOverlay(uint streamHandle, bool shoulddisplay, int rightmargin, uint textrgb, uint bkgndrgb, float opacity, string timeformat) =>
            OnVideo(streamHandle, v => Check(opacity >= 0 && opacity <= 1 && rightmargin >= 0, () =>
            {
                v.OverlayShown = shoulddisplay;
                v.OverlayRightMargin = rightmargin;
                v.OverlayTextRgb = textrgb;
                v.OverlayOpacity = opacity;
            }));

        public Status videoDelete(uint streamHandle) => OnVideo(streamHandle, v =>
        {
            _decoder.Videos.Remove(streamHandle);
            _decoder.Group.Remove(streamHandle);
            _decoder.Log($"Video {streamHandle} deleted");
            return OK;
        });

        /// <summary>Plays from <paramref name="anchor"/> as of <paramref name="initiate"/> (ms since the epoch); restarts a stopped video.</summary>
        public Status videoPlay(uint streamHandle, long anchor, long initiate, double speed) => OnVideo(streamHandle, v => Play(v, anchor, initiate, speed));

        public Status videoSetLowLatencyMode(uint streamHandle, bool isLowLatency) => SetVideo(streamHandle, v => v.LowLatency = isLowLatency);

        public Status videoPause(uint streamHandle) => SetVideo(streamHandle, Pause);

        public VideoGetInfoResponse videoGetInfo(uint streamHandle) => Query(streamHandle, s => new VideoGetInfoResponse(s), (v, r) =>
        {
            r.Width = v.Region.Width;
            r.Height = v.Region.Height;
            r.FrameRate = (float)(IsRunning(v) ? v.FrameRate : 0);
            r.Url = v.SecondaryUrl ?? v.Url;
            if (v.OutAtMs != 0)
            {
                r.LastFrameTime = v.PositionAt(StandInDecoder.NowMs);
            }
            if (v.Settings is StreamSettings.RtspStreamSettings rtsp)
            {
                var multicast = Uri.TryCreate(v.Url, UriKind.Absolute, out var uri) && IPAddress.TryParse(uri.Host, out var host) && IsMulticast(host);
                r.Transport = rtsp.IsTcpInterleaved ? Transport.RTP_TCP_UNICAST : multicast ? Transport.RTP_UDP_MULTICAST : Transport.RTP_UDP_UNICAST;
                if (multicast)
                {
                    r.MulticastGroup = uri.Host;
                }
                r.Encoding = VideoEncoding.GENERIC_RFC6184;
            }
            else if (v.Settings is StreamSettings.JpegPullStreamSettings)
            {
                r.Encoding = VideoEncoding.DRANETIA_JPEG;
            }
        });

        public VideoStatsResponse videoGetStats(uint streamHandle) => Query(streamHandle, s => new VideoStatsResponse(s), (v, r) =>
        {
            r.CurrentMode = v.Mode;
            r.VxdStartTimeUSec = v.AddedAtMs * 1000;
            if (v.OutAtMs != 0)
            {
                r.FirstFrameTimeUSec = v.OutAtMs * 1000;
            }
            var frameRate = (float)(IsRunning(v) ? v.FrameRate : 0);
            r.DecodedFramerate = frameRate;
            r.RenderedFramerate = frameRate;
            r.IsIFrameOnlyMode = v.Mode == StartUpMode.MODE_I_FRAME;
            r.IsGpuAccelerationEnabled = v.Settings.EnableGpu;
        });

        public Status videoStepForward(uint streamHandle, long anchor) => SetVideo(streamHandle, v => v.Step(anchor, 1));

        public Status videoStepBackward(uint streamHandle, long anchor) => SetVideo(streamHandle, v => v.Step(anchor, -1));

        public Status videoRotate(uint streamHandle, int rotation) =>
            OnVideo(streamHandle, v => Check(rotation % 90 == 0 && rotation >= 0 && rotation < 360, () => v.Rotation = rotation));

        public Status videoQueueFrames(uint streamHandle, long anchor, long initiate, double speed) =>
            OnVideo(streamHandle, v => Check(speed != 0, () => v.QueuedFrames = new PlayState(anchor, initiate, speed)));

        /// <summary>Writes an image of the video's current frame (its region size when width/height are 0).</summary>
        public VideoSnapshotResponse videoSnapshot(uint streamHandle, uint width, uint height) =>
            Query(streamHandle, s => new VideoSnapshotResponse(s), (v, r) =>
            {
                var w = width > 0 ? (int)Math.Min(width, 8192) : v.Region.Width > 0 ? v.Region.Width : StandInDecoder.DisplayWidth;
                var h = height > 0 ? (int)Math.Min(height, 8192) : v.Region.Height > 0 ? v.Region.Height : StandInDecoder.DisplayHeight;
                var name = _decoder.WriteImage($"snapshot-{streamHandle}", w, h);
                // The local decoder's snapshot is a file on this machine, which the host opens by its full path.
                r.Path = _decoder.Address.Equals(IPAddress.Loopback) ? _decoder.PathOf(name) : name;
                r.Time = v.PositionAt(StandInDecoder.NowMs);
            });

        public Task<VideoSnapshotResponse> videoSnapshotAsync(CancellationToken tok, uint streamHandle, uint width, uint height) =>
            Task.Run(() => videoSnapshot(streamHandle, width, height), tok);

        public Status videoSetSecondary(uint streamHandle, string url) =>
            OnVideo(streamHandle, v => Check(!string.IsNullOrEmpty(url), () => v.SecondaryUrl = url));

        public Status videoDeleteSecondary(uint streamHandle) =>
            OnVideo(streamHandle, v => v.SecondaryUrl == null ? Status.NOT_FOUND : Check(true, () => v.SecondaryUrl = null));

        public Status videoSetMaxToPrimary(uint videoHandle) => SetVideo(videoHandle, v => v.Mode = StartUpMode.MODE_NORMAL);

        public Status videoSetMaxToSecondary(uint videoHandle) => SetVideo(videoHandle, v => v.Mode = StartUpMode.MODE_LOW_FRAMERATE);

        public Status videoSetMaxToIFrame(uint videoHandle) => SetVideo(videoHandle, v => v.Mode = StartUpMode.MODE_I_FRAME);

        public VideoGetCellInfoResponse videoGetCellInfo(uint streamHandle) => Query(streamHandle, s => new VideoGetCellInfoResponse(s), (v, r) => r.Info = CellOf(v));

        /// <summary>Stops the player; the tile stays until deleted and videoPlay starts it again.</summary>
        public VideoStopResponse videoStop(uint streamHandle) => new VideoStopResponse(SetVideo(streamHandle, v =>
        {
            v.IsStopped = true;
            v.OutAtMs = 0;
        }));

        public Status enableLiveTimestamp(uint streamHandle, bool enable) => SetVideo(streamHandle, v => v.LiveTimestamp = enable);

        public Status configureAnalyticsOverlay(uint streamHandle, bool enableMotion, bool enableDrawing) => SetVideo(streamHandle, v =>
        {
            v.MotionOverlay = enableMotion;
            v.DrawingOverlay = enableDrawing;
        });

        public Status configureLatencyMeasurementMode(uint streamHandle, bool enable) => SetVideo(streamHandle, v => v.LatencyMeasurement = enable);

        public Status NotifyPtzStartedOrStopped(uint streamHandle, bool started, long eventTimeInUSecs) => SetVideo(streamHandle, v => v.PtzMoving = started);

        public Status configureOnvifAnalyticsOverlay(uint streamHandle, bool showActiveOverlays, bool showBoundingBoxes, bool showDetectionZones,
            bool showCountingLines, bool showCountingLineCounts) =>
            SetVideo(streamHandle, v => v.OnvifOverlays = new[] { showActiveOverlays, showBoundingBoxes, showDetectionZones, showCountingLines, showCountingLineCounts });

        public Status spinnerShow(uint streamHandle, bool isVisible) =>
            OnVideo(streamHandle, v => isVisible && _decoder.SpinnerFrames == null ? Status.INVALID_STATE : OK);

        /// <summary>
        /// Applies an Iptz request (bytes of libTucson.Iptz.Request) to a fisheye video; the Response comes through
        /// OnVideoElementData. Bytes that are no Request give ST_ERR_FORMAT.
        /// </summary>
        public Status videoElementCtrl(uint handle, uint elementId, byte[] data) => OnVideo(handle, v =>
        {
            Request request;
            try
            {
                request = Request.ParseFrom(data ?? new byte[0]);
            }
            catch (Google.Protobuf.InvalidProtocolBufferException)
            {
                return Status.ST_ERR_FORMAT;
            }
            var response = v.Settings.PipelineTemplate is StreamSettings.PipelineTemplateFisheye
                ? v.Immersive.Handle(request)
                : Response.CreateBuilder().SetId(request.Id)
                    .SetResult(ActionResult.CreateBuilder().SetSuccess(false).SetMessage("The video is not immersive.").Build()).Build();
            var bytes = response.ToByteArray();
            Raise(l => l.OnVideoElementData(handle, elementId, bytes));
            return OK;
        });

        #endregion

        #region Groups

        public Status groupVideoAdd(uint streamHandle) => groupVideoAdd(new List<uint> { streamHandle });

        public Status groupVideoDelete(uint streamHandle) => groupVideoDelete(new List<uint> { streamHandle });

        public Status groupVideoAdd(List<uint> streamHandles) => Do(() =>
        {
            if (streamHandles == null || !streamHandles.All(_decoder.Videos.ContainsKey))
            {
                return Status.NOT_FOUND;
            }
            _decoder.Group.AddRange(streamHandles.Except(_decoder.Group).Distinct().ToList());
            return OK;
        });

        public Status groupVideoDelete(List<uint> streamHandles) => Do(() =>
        {
            if (streamHandles == null || !streamHandles.All(_decoder.Group.Contains))
            {
                return Status.NOT_FOUND;
            }
            _decoder.Group.RemoveAll(streamHandles.Contains);
            return OK;
        });

        public Status groupVideoAddAll() => Do(() => groupVideoAdd(_decoder.Videos.Keys.ToList()));

        public Status groupVideoDeleteAll() => Set(_decoder.Group.Clear);

        public Status groupVideoPlay(long anchor, long initiate, double speed) => OnGroup(v => Play(v, anchor, initiate, speed));

        public Status groupVideoPause() => OnGroup(v => Check(true, () => Pause(v)));

        public Status groupVideoStepForward(long anchor) => OnGroup(v => Check(true, () => v.Step(anchor, 1)));

        public Status groupVideoStepBackward(long anchor) => OnGroup(v => Check(true, () => v.Step(anchor, -1)));

        public Status getGroupStatus(ref TombstoneGroupStatus tgs)
        {
            List<uint> handles = null;
            var status = Set(() => handles = _decoder.Group.ToList());
            if (status == OK)
            {
                tgs = tgs ?? new TombstoneGroupStatus();
                tgs.VideoHandleList = handles;
            }
            return status;
        }

        #endregion

        #region Decoder

        public Status getID(ref string name)
        {
            string id = null;
            var status = Set(() => id = "tombstone-" + _decoder.Address);
            name = id ?? name;
            return status;
        }

        public Status getStatus(ref TombstoneStatus ts)
        {
            var target = ts ?? new TombstoneStatus();
            var status = Set(() =>
            {
                target.SysVersion = _decoder.Version;
                target.VideoHandleList = _decoder.Videos.Keys.ToList();
                target.LayerHandleList = _decoder.Layers.Select(l => l.Handle).ToList();
                target.AudioHandleList = _decoder.Audios.Keys.ToList();
                target.VideoStreamCount = _decoder.Videos.Values.Count(v => !v.IsStopped) + _decoder.Exports.Values.Count(e => !e.IsDone);
            });
            ts = target;
            return StatusCode(status);
        }

        public Status getSystemTime(ref long msec)
        {
            var now = StandInDecoder.NowMs;
            var status = Do(() => OK);
            if (status == OK)
            {
                msec = now;
            }
            return status;
        }

        /// <summary>Writes an image of the decoder's display into its folder.</summary>
        public Status getSnapshot(ref string filename)
        {
            string name = null;
            var status = Set(() => name = _decoder.WriteImage("display", StandInDecoder.DisplayWidth, StandInDecoder.DisplayHeight));
            filename = name ?? filename;
            return status;
        }

        public Status getResolution(ref int width, ref int height)
        {
            var status = Do(() => OK);
            if (status == OK)
            {
                width = StandInDecoder.DisplayWidth;
                height = StandInDecoder.DisplayHeight;
            }
            return status;
        }

        public Status setNTPServers(string ntp1, string ntp2, string ntp3) => Set(() =>
        {
            _decoder.NtpServers = new[] { ntp1, ntp2, ntp3 };
            _decoder.Log($"NTP servers: {ntp1} {ntp2} {ntp3}");
        });

        public Status setTimeZone(string tz) => Do(() => Check(!string.IsNullOrWhiteSpace(tz), () =>
        {
            _decoder.TimeZone = tz;
            _decoder.Log($"Time zone: {tz}");
        }));

        public Status UpdateAuthentication(string authentication) => Do(() => OK);

        public Status FtpSetPassword(string password) => Do(() => Check(!string.IsNullOrEmpty(password), () => _decoder.SetFtpPassword(password)));

        /// <summary>Gives the MD5 checksum of a file in the decoder's folder, which can then be fetched over FTP.</summary>
        public Status FileDownload(ref string checksum, ref string file)
        {
            var path = string.IsNullOrEmpty(file) ? null : _decoder.PathOf(file);
            string sum = null;
            var status = Do(() =>
            {
                if (path == null || !File.Exists(path))
                {
                    return Status.NOT_FOUND;
                }
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    sum = string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
                }
                return OK;
            });
            checksum = sum ?? checksum;
            return status;
        }

        /// <summary>
        /// Installs a firmware file uploaded over FTP (its path in the decoder's folder); it starts at the next Reboot. The
        /// result comes as event code 28 (OnEvent on success, OnError when the file's name holds no version).
        /// </summary>
        public Status FileInstall(ref string file)
        {
            var name = file;
            return Do(() =>
            {
                if (string.IsNullOrEmpty(name) || !File.Exists(_decoder.PathOf(name)))
                {
                    return Status.NOT_FOUND;
                }
                var handle = _decoder.NewHandle();
                var version = StandInDecoder.FirmwareVersionOf(name);
                if (version == null)
                {
                    _decoder.Log($"Install of {name} failed: no firmware version");
                    Raise(l => l.OnError($"Install of {name} failed: its name holds no firmware version.", (Error)28, handle));
                    return OK;
                }
                _decoder.PendingVersion = version;
                _decoder.Log($"Installed {name}: firmware {version}, active after reboot");
                Raise(l => l.OnEvent($"Installed firmware {version} from {name}; reboot to start it.", (Event)28, handle));
                return OK;
            });
        }

        /// <summary>Confirms the firmware started after an install; INVALID_STATE when no installed firmware waits for it.</summary>
        public Status InstallValidate() => Do(() =>
        {
            if (_decoder.InstalledVersion == null)
            {
                return Status.INVALID_STATE;
            }
            _decoder.Log($"Firmware {_decoder.InstalledVersion} validated");
            _decoder.InstalledVersion = null;
            return OK;
        });

        /// <summary>Writes the system log as a .gz file into the decoder's folder; <paramref name="filename"/> gets its name.</summary>
        public Status GetSyslog(ref string filename)
        {
            string name = null;
            var status = Set(() => name = _decoder.WriteSyslogArchive());
            filename = name ?? filename;
            return status;
        }

        public Status MarkSyslog() => MarkSyslog("-- MARK --");

        public Status MarkSyslog(string customMark) => Set(() => _decoder.Log(customMark ?? "-- MARK --"));

        public Status desktopConnect(ushort port) => desktopConnect(null, port, null);

        public Status desktopConnect(string ip, ushort port) => desktopConnect(ip, port, null);

        public Status desktopConnect(ushort port, string password) => desktopConnect(null, port, password);

        /// <summary>Connects the decoder's desktop viewer to a VNC server (<paramref name="ip"/> null: this station).</summary>
        public Status desktopConnect(string ip, ushort port, string password) => Do(() => Check(port != 0 && (ip == null || IPAddress.TryParse(ip, out _)), () =>
        {
            _decoder.DesktopConnected = true;
            _decoder.DesktopPassword = password;
        }));

        public Status desktopDisconnect() => Set(() => _decoder.DesktopConnected = false);

        #endregion

        #region Layers and graphics

        public Status layerAdd(int x, int y, int width, int height, ref uint layerHandle)
        {
            uint handle = 0;
            var status = Do(() => Check(width > 0 && height > 0, () =>
            {
                handle = _decoder.NewHandle();
                _decoder.Layers.Add(new StandInLayer(handle));
            }));
            layerHandle = status == OK ? handle : layerHandle;
            return status;
        }

        public Status layerDelete(uint layerHandle) => OnLayer(layerHandle, l => _decoder.Layers.Remove(l));

        /// <summary>Puts the layer on top of the others.</summary>
        public Status raiseLayer(uint layerHandle) => OnLayer(layerHandle, l =>
        {
            _decoder.Layers.Remove(l);
            _decoder.Layers.Add(l);
        });

        public Status graphicSet(int x, int y, int width, int height, byte[] image, uint layerHandle) =>
            graphicClearSet(0, 0, 0, 0, x, y, width, height, image, layerHandle);

        public Status graphicClear(int x, int y, int width, int height, uint layerHandle) => OnLayer(layerHandle, l => l.Clear(x, y, width, height));

        public Status graphicClearSet(int clearX, int clearY, int clearWidth, int clearHeight, int setX, int setY, int setWidth, int setHeight, byte[] image, uint layerHandle)
        {
            if (image == null || setWidth <= 0 || setHeight <= 0)
            {
                return Do(() => Status.INVALID_ARGUMENT);
            }
            return OnLayer(layerHandle, l =>
            {
                l.Clear(clearX, clearY, clearWidth, clearHeight);
                l.Clear(setX, setY, setWidth, setHeight);
                l.Graphics.Add(new KeyValuePair<Int32Rect, byte[]>(new Int32Rect(setX, setY, setWidth, setHeight), image));
            });
        }

        public Status spinnerConfigure(int width, int height, byte[][] animationFrames, float frameRate) =>
            Do(() => Check(width > 0 && height > 0 && frameRate > 0 && animationFrames?.Length > 0 && animationFrames.All(f => f != null), () =>
                _decoder.SpinnerFrames = animationFrames));

        #endregion

        #region Audio and exports

        /// <summary>Starts an audio stream; AUDIO_EVENT_STREAM_START follows.</summary>
        public ProcessAddResponse audioAdd(string audioUrl, PlayState playState, bool forceTcp) => StatusCode(Add(!string.IsNullOrEmpty(audioUrl), handle =>
        {
            _decoder.Audios.Add(handle, new StandInProcess(handle, audioUrl) { ForceTcp = forceTcp });
            Later(() =>
            {
                if (_decoder.Audios.ContainsKey(handle))
                {
                    Raise(l => l.OnAudioEvent(audioUrl, AudioEvent.AUDIO_EVENT_STREAM_START, handle));
                }
            });
        }));

        /// <summary>Ends an audio stream; a handle the decoder doesn't have gives STATUS_INVALID_VALUE (the module takes it as gone).</summary>
        public Status audioDelete(uint streamHandle) => StatusCode(Do(() => _decoder.Audios.Remove(streamHandle) ? OK : Status.NOT_FOUND));

        /// <summary>
        /// Exports (copies) the input (file URL or path) to the output file: Out when it starts, EndOfStream when done,
        /// OnVxdFileIOError when a file can't be read or written. Relative paths are in the decoder's folder.
        /// </summary>
        public ProcessAddResponse ExportAdd(string inputFileUrl, string outputFile) =>
            StatusCode(Add(!string.IsNullOrEmpty(inputFileUrl) && !string.IsNullOrEmpty(outputFile), handle =>
            {
                var export = new StandInProcess(handle, inputFileUrl) { Output = outputFile };
                _decoder.Exports.Add(handle, export);
                Later(() => Export(export));
            }));

        public Status ExportDelete(uint processHandle) => StatusCode(Do(() => _decoder.Exports.Remove(processHandle) ? OK : Status.NOT_FOUND));

        private void Export(StandInProcess export)
        {
            if (!_decoder.Exports.ContainsKey(export.Handle))
            {
                return;
            }
            Raise(l => l.OnVideoEvent(export.Url, VideoEvent.Out, export.Handle));
            var input = Uri.TryCreate(export.Url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : _decoder.PathOf(export.Url);
            var output = Path.IsPathRooted(export.Output) ? export.Output : _decoder.PathOf(export.Output);
            byte[] content;
            try
            {
                content = File.ReadAllBytes(input);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Raise(l => l.OnVxdFileIOError(export.Handle, new FileIOError(FILEIO_ERROR_CODE.FILEIO_ERROR_READ)));
                return;
            }
            try
            {
                File.WriteAllBytes(output, content);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Raise(l => l.OnVxdFileIOError(export.Handle, new FileIOError(FILEIO_ERROR_CODE.FILEIO_ERROR_OPENFORWRITE)));
                return;
            }
            export.IsDone = true;
            Raise(l => l.OnVideoEvent(export.Url, VideoEvent.EndOfStream, export.Handle));
        }

        #endregion

        /// <summary>Runs a command on the decoder, under its lock, when this session is connected and the decoder is up.</summary>
        private Status Do(Func<Status> command)
        {
            lock (_decoder)
            {
                return !IsSessionOpen || !_decoder.IsUp ? Status.DISCONNECTED : command();
            }
        }

        private Status Set(Action change) => Do(() => Check(true, change));

        /// <summary>
        /// A failure in the STATUS_* codes, as the status, audio and export calls answer: STATUS_TCN_DISCONNECTED while the
        /// decoder is down or the session closed, STATUS_INVALID_VALUE for a bad argument or an unknown handle.
        /// </summary>
        private static Status StatusCode(Status status) => status == Status.DISCONNECTED ? Status.STATUS_TCN_DISCONNECTED
            : status == Status.INVALID_ARGUMENT || status == Status.NOT_FOUND ? Status.STATUS_INVALID_VALUE : status;

        private static ProcessAddResponse StatusCode(ProcessAddResponse response) => new ProcessAddResponse(StatusCode(response.Result), response.NewProcessHandle);

        /// <summary>Applies <paramref name="change"/> when the arguments are <paramref name="valid"/>, else INVALID_ARGUMENT.</summary>
        private static Status Check(bool valid, Action change)
        {
            if (!valid)
            {
                return Status.INVALID_ARGUMENT;
            }
            change();
            return OK;
        }

        /// <summary>Starts a process (video, audio, export) under a new handle when the arguments are valid.</summary>
        private ProcessAddResponse Add(bool valid, Action<uint> start)
        {
            uint handle = 0;
            var status = Do(() => Check(valid, () => start(handle = _decoder.NewHandle())));
            return new ProcessAddResponse(status, status == OK ? handle : default(Functional.Option.Option<uint>));
        }

        private Status OnVideo(uint handle, Func<StandInVideo, Status> command) =>
            Do(() => _decoder.Videos.TryGetValue(handle, out var video) ? command(video) : Status.NOT_FOUND);

        private Status SetVideo(uint handle, Action<StandInVideo> change) => OnVideo(handle, v =>
        {
            change(v);
            return OK;
        });

        private Status OnLayer(uint handle, Action<StandInLayer> change) => Do(() =>
        {
            var layer = _decoder.Layers.FirstOrDefault(l => l.Handle == handle);
            if (layer == null)
            {
                return Status.NOT_FOUND;
            }
            change(layer);
            return OK;
        });

        private Status OnGroup(Func<StandInVideo, Status> command) => Do(() =>
        {
            var statuses = _decoder.Group.Where(_decoder.Videos.ContainsKey).Select(h => command(_decoder.Videos[h])).ToList();
            return statuses.FirstOrDefault(s => s != OK);
        });

        /// <summary>A response of a video command: the filled one on success, else one with only the status.</summary>
        private T Query<T>(uint handle, Func<Status, T> create, Action<StandInVideo, T> fill)
        {
            var response = default(T);
            var status = OnVideo(handle, v =>
            {
                response = create(OK);
                fill(v, response);
                return OK;
            });
            return status == OK ? response : create(status);
        }

        private Status Play(StandInVideo video, long anchor, long initiate, double speed)
        {
            if (speed == 0)
            {
                return Status.INVALID_ARGUMENT;
            }
            video.PlayState = new PlayState(anchor, initiate, speed);
            video.QueuedFrames = null;
            if (video.IsStopped)
            {
                video.IsStopped = false;
                StartVideo(video.Handle);
            }
            return OK;
        }

        private static void Pause(StandInVideo video)
        {
            var now = StandInDecoder.NowMs;
            video.PlayState = new PlayState(video.PositionAt(now), now, 0);
        }

        private static bool IsRunning(StandInVideo video) => !video.IsStopped && video.OutAtMs != 0 && video.PlayState.Speed != 0;

        private static bool IsMulticast(IPAddress address) => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? (address.GetAddressBytes()[0] & 0xF0) == 224 : address.IsIPv6Multicast;

        /// <summary>
        /// Shows the first frame after the start-up time: Out, then the frame size (a cell event), to the session that added
        /// the video.
        /// </summary>
        private void StartVideo(uint handle) => Later(() =>
        {
            if (_decoder.Videos.TryGetValue(handle, out var video) && !video.IsStopped && video.OutAtMs == 0)
            {
                video.OutAtMs = StandInDecoder.NowMs;
                var cell = CellOf(video);
                video.Owner.Raise(l => l.OnVideoEvent(video.Url, VideoEvent.Out, handle));
                video.Owner.Raise(l => l.OnVideoCellEvent(video.Url, handle, cell));
            }
        });

        private static VideoCellChange CellOf(StandInVideo video) => new VideoCellChange(new System.Drawing.Size(video.Region.Width, video.Region.Height));

        /// <summary>While the video is on the decoder, the stream time it shows, a few times a second when it plays.</summary>
        private void RaiseTimestamps(StandInVideo video) => Later(() =>
        {
            if (IsSessionOpen && _decoder.Videos.TryGetValue(video.Handle, out var current) && current == video)
            {
                if (IsRunning(video))
                {
                    var time = video.PositionAt(StandInDecoder.NowMs);
                    Raise(l => l.OnTimestamp(video.Handle, time));
                }
                RaiseTimestamps(video);
            }
        }, StandInDecoder.TimestampMillis);

        /// <summary>Runs <paramref name="action"/> under the decoder's lock after <paramref name="millis"/> (the start-up time), if the decoder is up.</summary>
        private void Later(Action action, int millis = StandInDecoder.StartupMillis) => Task.Delay(millis).ContinueWith(_ =>
        {
            lock (_decoder)
            {
                if (_decoder.IsUp)
                {
                    action();
                }
            }
        });

        private void Broadcast(Action<TombstoneEventInterface> raise)
        {
            foreach (var connection in _decoder.OpenConnections)
            {
                connection.Raise(raise);
            }
        }

        private Status ReleaseLock()
        {
            if (_decoder.LockHolder == this)
            {
                _decoder.LockHolder = null;
                _decoder.Log($"Unlocked by client port {Port}");
                Broadcast(l => l.OnUnlocked(IPAddress.Loopback, Port));
            }
            return OK;
        }
    }
}
