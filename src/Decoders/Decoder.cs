using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.utils;
using NodaTime;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Interfaces.Log;
using Dranetia.Phoenix.UI.Tucson.Controls;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.Update;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Monitor = Dranetia.Phoenix.UI.Tucson.Core.Configuration.Monitor;

namespace Dranetia.Phoenix.UI.Tucson.Decoders
{
    /// <summary>
    /// An enhanced decoder: a networked device that drives one monitor. Its layers are made on the
    /// device with layerAdd, one per layer id. Every call runs on the task loop; a call whose
    /// caller needs it to succeed throws a DecoderException when the decoder refuses it.
    /// </summary>
    public class Decoder : DecoderBase
    {
        private const ushort VNC_PORT = 5900;
        private const int FTP_PASSWORD_LENGTH = 16;
        private const string FTP_PASSWORD_CHARACTERS = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        private static readonly TimeSpan REBOOT_TIMEOUT = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan INSTALL_TIMEOUT = TimeSpan.FromMinutes(5);

        private readonly DecoderSpinner _spinner;
        private readonly ConcurrentDictionary<int, uint> _layerHandles = new ConcurrentDictionary<int, uint>();
        private string _ftpPassword;
        private bool _spinnerUploaded;
        private TaskCompletionSource<UpdateInstallStatus> _installCompletion;

        public Decoder(MonitorConfig monitorConfig, Monitor monitor, TombstoneInterface tombstoneInterface, IClock clock, string ip, ILogger decoderLogger, DecoderSpinner spinner)
            : base(monitor, tombstoneInterface, clock, ip, decoderLogger)
        {
            MonitorConfig = monitorConfig;
            Monitor = monitor;
            _spinner = spinner;
        }

        /// <summary>
        /// The result of a firmware install, as the decoder reports it.
        /// </summary>
        public class UpdateInstallStatus
        {
            public UpdateInstallStatus(bool isError, string message, string code, uint handle)
            {
                IsError = isError;
                Message = message;
                Code = code;
                Handle = handle;
            }

            public bool IsError { get; }
            public string Message { get; }
            public string Code { get; }
            public uint Handle { get; }
        }

        public override DecoderKind DecoderKind => DecoderKind.Enhanced;

        public MonitorConfig MonitorConfig { get; }

        /// <summary>
        /// The monitor this decoder drives.
        /// </summary>
        public Monitor Monitor { get; }

        public TombstoneVersion FirmwareVersion { get; set; }

        /// <summary>
        /// Sets a new random FTP password on the decoder and keeps it for the FTP calls. False, and
        /// the old password kept, when the decoder refuses it.
        /// </summary>
        public async Task<bool> TryUpdateFtpPassword()
        {
            var password = NewFtpPassword();
            var status = Status.INVALID_STATE;
            await AddTask(() => status = TombstoneInterface.FtpSetPassword(password));
            if (status != Status.SUCCESS)
            {
                Logger.Warn($"Could not set the FTP password: {status}.");
                return false;
            }

            _ftpPassword = password;
            return true;
        }

        /// <summary>
        /// The FTP password last set on the decoder, or null before one is set.
        /// </summary>
        public string GetFtpPassword()
        {
            return _ftpPassword;
        }

        /// <summary>
        /// The snapshot file lies on the decoder: it carries the login of the decoder's FTP service.
        /// </summary>
        public override async Task<SnapshotInfo> VideoSnapshot(int videoId, CancellationToken cancelToken)
        {
            var info = await base.VideoSnapshot(videoId, cancelToken);
            if (info != null)
            {
                info.SnapshotUser = "phoenix";
                info.SnapshotPassword = GetFtpPassword();
            }

            return info;
        }

        /// <summary>
        /// Has the decoder show this workstation's desktop from its VNC server.
        /// </summary>
        public Task DesktopConnect(string vncPassword)
        {
            return Run(() => vncPassword.HasValue()
                ? TombstoneInterface.desktopConnect(VNC_PORT, vncPassword)
                : TombstoneInterface.desktopConnect(VNC_PORT));
        }

        public Task DesktopDisconnect()
        {
            return Run(() => TombstoneInterface.desktopDisconnect());
        }

        /// <summary>
        /// Sends the spinner's frames, which ShowHideSpinner then shows over a video.
        /// </summary>
        public async Task UploadSpinnerGraphics()
        {
            await Run(ConfigureSpinner);
            _spinnerUploaded = true;
        }

        public override Task ShowHideSpinner(int videoId, bool show)
        {
            return AddTask(() => TombstoneInterface.spinnerShow(GetVideoHandle(videoId), show), GetIDString(videoId));
        }

        /// <summary>
        /// Sets up to three NTP servers, given separated by commas, semicolons or spaces.
        /// </summary>
        public Task SetNtpServers(string ntpServer)
        {
            var servers = (ntpServer ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Concat(Enumerable.Repeat(string.Empty, 3)).ToArray();
            return Run(() => TombstoneInterface.setNTPServers(servers[0], servers[1], servers[2]));
        }

        /// <summary>
        /// Gives the decoder this workstation's time zone.
        /// </summary>
        public Task SetTimeZone()
        {
            return Run(() => TombstoneInterface.setTimeZone(TimeZoneInfo.Local.Id));
        }

        /// <summary>
        /// Reboots the decoder and completes once it is connected again.
        /// </summary>
        public async Task Reboot()
        {
            var reconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _onInitialConnection = reconnected;
            await Run(() => TombstoneInterface.Reboot());
            // OnConnected completes the source when the decoder is back. A false result is the
            // timeout of the first connect, not an answer to the reboot: wait on.
            while (!await reconnected.Task.TimeoutAfter(REBOOT_TIMEOUT))
            {
                reconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _onInitialConnection = reconnected;
            }

            Logger.Info("Decoder is back after the reboot.");
        }

        public Task RestoreDefaults()
        {
            return Run(() => TombstoneInterface.RestoreDefaults());
        }

        /// <summary>
        /// Has the decoder write its zipped system log and returns the file's path on the decoder,
        /// or null when the decoder made none.
        /// </summary>
        public async Task<string> GetSysLog()
        {
            string file = null;
            var status = Status.INVALID_STATE;
            await AddTask(() => status = TombstoneInterface.GetSyslog(ref file));
            if (status != Status.SUCCESS)
            {
                Logger.Warn($"Could not get the system log: {status}.");
                return null;
            }

            return file;
        }

        /// <summary>
        /// Installs a firmware file uploaded to the decoder's FTP folder (in a folder named after
        /// the file, as DecoderUpdater puts it) and waits for the decoder to report the result.
        /// The new firmware runs after a reboot.
        /// </summary>
        public async Task FileInstall(string fileName)
        {
            var completion = new TaskCompletionSource<UpdateInstallStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            _installCompletion = completion;
            var file = $"{Path.GetFileNameWithoutExtension(fileName)}/{fileName}";
            await Run(() => TombstoneInterface.FileInstall(ref file));

            var result = await completion.Task.TimeoutAfter(INSTALL_TIMEOUT);
            if (result.IsError)
            {
                throw new DecoderOperationException($"Installing {fileName} on decoder {IP} failed: {result.Code} {result.Message}") { DecoderId = IP };
            }
        }

        public Task InstallValidate()
        {
            return Run(() => TombstoneInterface.InstallValidate());
        }

        /// <summary>
        /// Called with the decoder's report of a firmware install; completes FileInstall.
        /// </summary>
        public void OnInstallComplete(UpdateInstallStatus status)
        {
            Logger.Info($"Install complete, error={status.IsError}, code={status.Code}, message={status.Message}.");
            _installCompletion?.TrySetResult(status);
        }

        protected override void RegisterForMessages()
        {
            Messenger.Default.Register<LayerRaiseMessage>(this, message => RaiseLayer(message.Layer).RunAsync());
            Messenger.Default.Register<LayerRemovedMessage>(this, message => DeleteLayer(message.Layer).RunAsync());
        }

        /// <summary>
        /// Enhanced decoders need nothing before a video is added: GetLayerHandle makes its layer.
        /// </summary>
        protected override void OnBeforeVideoAdd(VideoInfo info)
        {
        }

        /// <summary>
        /// The decoder's handle of the layer, made on first use as a layer over the decoder's
        /// whole display. With remove, the layer is forgotten (it must be known) and its handle
        /// returned.
        /// </summary>
        protected override uint GetLayerHandle(int layerId, bool remove = false)
        {
            if (remove)
            {
                return GetHandleFromMap(_layerHandles, layerId, true);
            }

            if (_layerHandles.TryGetValue(layerId, out var handle))
            {
                return handle;
            }

            var status = AddLayer(out handle);
            if (status != Status.SUCCESS)
            {
                throw Failure(status, $"Adding layer {layerId}");
            }

            return _layerHandles[layerId] = handle;
        }

        /// <summary>
        /// Layers that the decoder lost are made again; a layer that can't be made is forgotten,
        /// so the next video in it tries again.
        /// </summary>
        protected override void RestoreLayers(TombstoneStatus tombstoneStatus)
        {
            foreach (var layer in _layerHandles.ToList())
            {
                if (tombstoneStatus.LayerHandleList?.Contains(layer.Value) == true)
                {
                    continue;
                }

                var status = AddLayer(out var handle);
                Logger.Debug($"Restoring layer {layer.Key} resulted in {status}, handle {handle}.");
                if (status == Status.SUCCESS)
                {
                    _layerHandles[layer.Key] = handle;
                }
                else
                {
                    _layerHandles.TryRemove(layer.Key, out _);
                }
            }
        }

        protected override void DeleteUnknownLayers(TombstoneStatus tombstoneStatus)
        {
            if (tombstoneStatus.LayerHandleList == null)
            {
                return;
            }

            foreach (var handle in tombstoneStatus.LayerHandleList.Except(_layerHandles.Values).ToList())
            {
                Logger.Debug($"Deleting unknown layer {handle} resulted in {TombstoneInterface.layerDelete(handle)}.");
            }
        }

        /// <summary>
        /// A restarted decoder has lost the spinner frames; they are sent again.
        /// </summary>
        protected override void RestoreGraphics()
        {
            if (_spinnerUploaded)
            {
                Logger.Debug($"Restoring spinner graphics resulted in {ConfigureSpinner()}.");
            }
        }

        private Status ConfigureSpinner()
        {
            return TombstoneInterface.spinnerConfigure(_spinner.Size, _spinner.Size, _spinner.Frames, _spinner.FrameRate);
        }

        private Status AddLayer(out uint handle)
        {
            handle = 0;
            int width = 0, height = 0;
            var status = TombstoneInterface.getResolution(ref width, ref height);
            return status != Status.SUCCESS ? status : TombstoneInterface.layerAdd(0, 0, width, height, ref handle);
        }

        /// <summary>
        /// Layer ids are the window handles of the layers' underlay processes.
        /// </summary>
        private async Task RaiseLayer(ILayer layer)
        {
            var layerId = (int)await layer.UnderlayProcessStarted;
            // Every decoder hears the message; only the one holding the layer raises it.
            await AddTask(() => _layerHandles.TryGetValue(layerId, out var handle) ? TombstoneInterface.raiseLayer(handle) : Status.SUCCESS,
                layerId.ToString());
        }

        private async Task DeleteLayer(ILayer layer)
        {
            var layerId = (int)await layer.UnderlayProcessStarted;
            await AddTask(() => _layerHandles.ContainsKey(layerId) ? TombstoneInterface.layerDelete(GetLayerHandle(layerId, true)) : Status.SUCCESS,
                layerId.ToString());
        }

        /// <summary>
        /// Queues the call; the returned task throws a DecoderException when the decoder refuses it.
        /// </summary>
        private Task Run(Func<Status> call, [CallerMemberName] string name = "Unspecified")
        {
            return AddTask(() =>
            {
                var status = call();
                if (status != Status.SUCCESS)
                {
                    throw Failure(status, name);
                }

                return status;
            }, name: name);
        }

        private DecoderException Failure(Status status, string operation)
        {
            var exception = DecoderException.Create(status, $"{operation} failed on decoder {IP}: {status}.");
            exception.DecoderId = IP;
            return exception;
        }

        private static string NewFtpPassword()
        {
            var bytes = new byte[FTP_PASSWORD_LENGTH];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return new string(bytes.Select(b => FTP_PASSWORD_CHARACTERS[b % FTP_PASSWORD_CHARACTERS.Length]).ToArray());
        }
    }
}
