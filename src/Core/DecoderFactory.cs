using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.Common;
using libTucson.utils;
using Dranetia.Phoenix.Common;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Core.Update;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Dranetia.Phoenix.UI.Tucson.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Decoders;
using NodaTime;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Factory for creating local and enhanced decoders and receiving necessary events from them.
    /// </summary>
    public class DecoderFactory : TucsonEventInterface, IDisposable, IDecoderFactory
    {
        private readonly LoggerUtil _logger = new LoggerUtil(new LoggingConfig
        {
            Level = LoggerUtil.LoggerUtil_Level.Level_Normal,
            MaxFileNumber = 20,
            Directory = Path.Combine(Common.Constants.CommonDirectories.CommonAppDataFolder, "Decoder", "libTucson"),
            LogToConsole = false,
            MaxFileSizeKB = 8192,
            BaseName = ""
        });

        private libTucson.Tucson _tucsonApi;
        private readonly IClock _clock;
        private readonly IVideoEventSubscriberFactory _videoEventSubscriberFactory;
        private readonly IDispatcher _dispatcher;

        private int LocalSysPort => Settings.Default.SysPort;
        /// <summary>
        /// Networked decoders always listen on this fixed system port, while the local decoder's
        /// port comes from settings.
        /// </summary>
        private int RemoteSysPort => 43241;

        /// <summary>
        /// Created lazily on first use, so the libTucson instance and its logger only exist once a
        /// decoder is added or the factory is disposed.
        /// </summary>
        private libTucson.Tucson TucsonApi => _tucsonApi ?? (_tucsonApi = new libTucson.Tucson(this, _logger));
        protected IMonitorManager MonitorManager { get; }
        protected ITucsonConfig Configuration { get; }

        public DecoderFactory(ITucsonConfig configuration, IMonitorManager monitorManager, IVideoEventSubscriberFactory videoEventSubscriberFactory, IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            Configuration = configuration;
            MonitorManager = monitorManager;
            _clock = SystemClock.Instance;
            _videoEventSubscriberFactory = videoEventSubscriberFactory;
            // Registration keys on this instance; every enhanced decoder is re-pushed its NTP
            // servers and time zone when the message arrives.
            Messenger.Default.Register<NtpChangedMessage>(this, ReceiveNtpChangedMessage);
        }

        /// <summary>
        /// Adds a new decoder for the provided monitor configuration.
        /// </summary>
        /// <param name="config">The monitor configuration.</param>
        /// <returns>A handle to the Task associated with this operation.</returns>
        public virtual async Task AddDecoder(MonitorConfig config)
        {
            Monitor monitor = config.Monitor;

            // Decoders are keyed by monitor id, so a second add for the same monitor is ignored
            // rather than replacing the live decoder.
            if (Configuration.Decoders.ContainsKey(monitor.Id))
            {
                Log.Warn($"An enhanced decoder already exists for monitor with ID '{monitor.Id}'. A new " +
                    "instance will not be added.");    
                return;
            }

            try
            {
                if (config.ConnectionOption == ConnectionOption.Decoder && config.IPAddress.ToString() != IPAddress.Loopback.ToString())
                {
                    IPEndPoint ipEndPoint = GetDecodersIpEndPoint(config.IPAddress); 
                    Log.Info($"Adding decoder at IP {ipEndPoint.Address}, Port {ipEndPoint.Port}.");
                    TombstoneInterface tombstone = TucsonApi.AddTombstone(ipEndPoint, _logger);
                    Decoder decoder = await AddTombstone(config, monitor, tombstone, ipEndPoint.Address.ToString());

                    decoder.Error += DecoderError;
                    decoder.VideoAddError += Decoder_VideoAddError;

                    // A monitor must not be driven by both decoders at once, so it is taken off
                    // the local decoder after the enhanced one is connected.
                    if (Configuration.LocalDecoder != null && Configuration.LocalDecoder.IsConnectedToMonitor(monitor))
                    {
                        Log.Debug($"Local decoder previously connected to monitor {monitor.Id}. Removing monitor from local decoder.");
                        Configuration.LocalDecoder.Monitors.Remove(monitor);
                    }
                }
                else
                {
                    if (Configuration.LocalDecoder != null && !Configuration.LocalDecoder.IsConnectedToMonitor(monitor))
                    {
                        Log.Debug($"Adding monitor {monitor.Id} to local decoder.");
                        // Monitors may be null here; in that case the monitor is silently not
                        // added, yet the state still becomes Connected.
                        Configuration.LocalDecoder.Monitors?.Add(monitor);
                    }
                }
                config.ConnectionState = ConnectionState.Connected;
            }
            catch (NullReferenceException e)
            {
                config.ConnectionState = ConnectionState.FailedConnection;
                // A null IPAddress gives a null endpoint and surfaces here; the decoder id stands
                // in for the missing address in the exception.
                throw new DecoderConnectionException("An error occured during TucsonApi.AddTombstone.", e, config.IPAddress?.ToString() ?? config.DecoderId);
            }
            catch (DecoderApiVersionException e)
            {
                //decoder was physically connected, but is running an unsupported api version
                //user will need to update the physical decoder
                config.ConnectionState = ConnectionState.FailedConnection;
                // Rethrown unwrapped so callers can tell an unsupported firmware version apart
                // from a connection failure.
                throw e;
            }
            catch (Exception e)
            {
                config.ConnectionState = ConnectionState.FailedConnection;
                throw new DecoderConnectionException(String.Empty, e, config.IPAddress?.ToString() ?? config.DecoderId);
            }
        }

        private void Decoder_VideoAddError(object sender, VideoEventArgs<Status> e)
        {
            VideoEventSubscriber subscriber = (VideoEventSubscriber)_videoEventSubscriberFactory.Get(sender as DecoderBase);
            subscriber.OnVideoAddError(e.VideoInfo, e.Data).RunAsync();
        }

        private async Task<Decoder> AddTombstone(MonitorConfig config, Monitor monitor, TombstoneInterface tombstoneInterface, string ip)
        {
            DecoderLogger decoderLogger = new DecoderLogger(ip);
            DecoderSpinner spinner = new DecoderSpinner(monitor, _dispatcher);
            Decoder decoder = new Decoder(config, monitor, tombstoneInterface, _clock, ip, decoderLogger, spinner);
            Log.Info("Created enhanced decoder for " + ip + ".");
            // The subscriber must exist before the task loop and Connect, so no events from the
            // decoder are missed.
            _videoEventSubscriberFactory.Create(decoder);
            decoder.StartTaskLoop();

            try
            {
                await decoder.Connect();
                // Locking claims the decoder for this viewer; a failure here comes out as
                // DecoderLockException below.
                await decoder.Lock();

                TombstoneStatus tombstoneStatus = await decoder.GetStatus();
                decoder.FirmwareVersion = new TombstoneVersion(tombstoneStatus.SysVersion);
                await decoder.TryUpdateFtpPassword();

                // Later steps such as the updater need the FTP password, so setup stops before
                // updating if none is found.
                if (!decoder.GetFtpPassword().HasValue())
                {
                    throw new DecoderOperationException("No valid decoder FTP password was found");
                }

                DecoderUpdater updater = new DecoderUpdater();
                // Runs before the cleanup below because the update may still need the decoder's
                // current configuration.
                await updater.Execute(decoder);

                //Always clean up AFTER updating: decoder could need its config
                tombstoneStatus = await decoder.GetStatus();
                await decoder.RemoveAllVideoAndGraphics(tombstoneStatus);
                await decoder.DesktopConnect(Configuration.VncPassword);
                await decoder.UploadSpinnerGraphics();
            }
            catch (DecoderLockException e)
            {
                Log.Error("Could not lock decoder", e);
                ReleaseDecoder(decoder, tombstoneInterface);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("Problem connecting to decoder", e);
                ReleaseDecoder(decoder, tombstoneInterface);
                throw;
            }
                        
            // Only a fully set-up decoder is stored; on any exception it is disposed, with its
            // tombstone and subscriber removed, and never reaches Configuration.
            Configuration.Add(decoder);
            return decoder;
        }

        protected virtual void AddLocalSecondaryMonitors()
        {}

        /// <summary>
        /// Adds a new local decoder representing the primary display on the current computer.
        /// </summary>
        /// <returns>The newly created local decoder.</returns>
        public async Task<DecoderBase> AddLocalDecoder()
        {
            // Throws if no monitor is marked primary.
            Monitor monitor = MonitorManager.Monitors.First(c => c.IsPrimary);

            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Loopback, LocalSysPort);
            string ip = IPAddress.Loopback.ToString();
            Log.Info($"Adding local decoder, IP={ip}, Port={LocalSysPort}");
            // The fake interface bypasses libTucson entirely, for running without a local decoder
            // service.
            var tombstone = Settings.Default.UseFakeTombstoneInterface
                ? new FakeTombstoneInterface(new DecoderLogger("fake"))
                : TucsonApi.AddTombstone(ipEndPoint, _logger);
            DecoderLogger logger = new DecoderLogger(ip);

            LocalDecoder decoder = new LocalDecoder(monitor, tombstone, SystemClock.Instance, ip, logger);
            Log.Debug("Local decoder created.");
            // Added before connecting, so a failed Connect leaves a disposed decoder in
            // Configuration.
            Configuration.Add(decoder);

            if (this is NoEnhancedDecoderFactory)
            {
                // NoEnhancedDecoderFactory does not have a call to AddExportDecoder(), which
                // appends all the non-primary monitors to the local decoder - do it here instead.
                AddLocalSecondaryMonitors();
            }

            decoder.StartUp();
            decoder.StartTaskLoop();
            // Local errors restart the decoder instead of removing it, unlike enhanced decoders.
            decoder.Error += LocalDecoderError;
            decoder.VideoAddError += Decoder_VideoAddError;

            // The audio path shares the local decoder's tombstone, and its subscriber is the one
            // handed to the export decoder.
            IVideoEventSubscriber subscriber = AddAudioDecoder(decoder);
            AddExportDecoder(decoder, subscriber);
            try
            {
                Log.Info("Connecting to local decoder.");
                await decoder.Connect();
                await decoder.RemoveAllVideoAndGraphics();
            }
            catch (DecoderException e)
            {
                Log.DebugException(e);
                decoder.Dispose();
                throw;
            }

            return decoder;
        }

        private IVideoEventSubscriber AddAudioDecoder(DecoderBase decoder)
        {
            Log.Debug("Adding audio decoder.");
            AudioDecoder audioDecoder = new AudioDecoder(new TombstoneAudioInterface(decoder.GetTombstoneInterface()), new DecoderLogger(decoder.IP));
            IVideoEventSubscriber subscriber = _videoEventSubscriberFactory.Create(decoder, audioDecoder);

            Configuration.Add(audioDecoder);

            return subscriber;
        }

        protected virtual void AddExportDecoder(DecoderBase decoder, IVideoEventSubscriber subscriber)
        {
            // Dummy implementation, for compatibility with External.Tucson
            NullExportDecoder exportDecoder = new NullExportDecoder();
            Configuration.Add(exportDecoder);
            subscriber.ExportDecoder = exportDecoder;
        }

        /// <summary>
        /// Removes a decoder.
        /// </summary>
        /// <param name="config">The monitor configuration whose decoder is to be removed.</param>
        /// <param name="disconnectDesktop">True, will disconnect the desktop prior to unlocking and removing the decoder</param>
        /// <returns>A handle to the Task associated with this operation.</returns>
        public async Task RemoveDecoder(MonitorConfig config, bool disconnectDesktop = false)
        {
            // The local decoder's id is the loopback text; such monitors are only detached, never
            // unlocked or disposed.
            if (config.DecoderId == IPAddress.Loopback.ToString())
            {
                Log.Info($"Removing monitor with ID={config.Monitor.Id} from local decoder.");
                Configuration.LocalDecoder?.Monitors?.Remove(config.Monitor);
                return;
            }

            Log.Info($"Removing enhanced decoder for monitor with ID={config.Monitor.Id}.");

            bool found = Configuration.Decoders.TryGetValue(config.Monitor.Id, out Decoder decoder);
            Log.Info($"Was enhanced decoder found for monitor with ID={config.Monitor.Id}?  {found}");

            if (found)
            {
                await RemoveDecoder(decoder, disconnectDesktop);
            }
        }

        private async Task RemoveDecoder(Decoder decoder, bool disconnectDesktop = false)
        {
            if (disconnectDesktop)
            {
                // The desktop is disconnected while the decoder is still locked, then the lock is
                // released.
                await decoder.DesktopDisconnect();
            }
            await decoder.Unlock();

            int monitorId = decoder.Monitor.Id;
            TombstoneInterface tombstone = decoder.GetTombstoneInterface();
            // Removed from Configuration before disposal so no other code picks up a disposed
            // decoder.
            Configuration.Decoders.Remove(monitorId);
            ReleaseDecoder(decoder, tombstone);
        }

        /// <summary>
        /// Disposes the decoder and removes its tombstone from the API and its subscriber.
        /// </summary>
        private void ReleaseDecoder(Decoder decoder, TombstoneInterface tombstone)
        {
            decoder.Dispose();
            TucsonApi.RemoveTombstone(tombstone);
            // Throws if no subscriber was registered for this decoder.
            _videoEventSubscriberFactory.Remove(decoder);
        }

        /// <summary>
        /// Disconnects a decoder. 
        /// 
        /// If decoder was already existing, unlocks and removes it. 
        /// 
        /// If decoder was not already existing, connects and locks it first, then unlocks and removes it.
        /// </summary>
        /// <param name="config">The monitor configuration of the decoder to disconnect.</param>
        /// <returns>A handle to the Task associated with this operation.</returns>
        public virtual async Task DisconnectDecoder(MonitorConfig config)
        {            
            // Get any existing decoder
            string ipAddress = config.IPAddress.ToString();
            // Looked up by IP rather than monitor id; the nullable cast lets FirstOrDefault report
            // "none found" instead of a default pair.
            var found = Configuration.Decoders                
                .Where(d => d.Value.IP == ipAddress)
                .Cast<KeyValuePair<int, Decoder>?>()
                .FirstOrDefault();

            Decoder decoder;
            if (found.HasValue)
            {
                decoder = found.Value.Value;
            }
            else
            {
                // An unknown decoder is fully connected and locked with a placeholder monitor only
                // so it can then be unlocked and released.
                TombstoneInterface tombstone = TucsonApi.AddTombstone(GetDecodersIpEndPoint(config.IPAddress), _logger);
                Monitor monitor = new Monitor();
                decoder = await AddTombstone(config, monitor, tombstone, ipAddress);
            }

            await RemoveDecoder(decoder, true);
        }

        /// <summary>
        /// Receives the NTP server changed message.
        /// </summary>
        /// <param name="msg">The message.</param>
        public void ReceiveNtpChangedMessage(NtpChangedMessage msg)
        {
            foreach (Decoder decoder in Configuration.Decoders.Values)
            {
                // Fire-and-forget: each decoder is updated independently and errors are not
                // awaited here.
                decoder.SetNtpServers(msg.NtpServer).RunAsync();
                decoder.SetTimeZone().RunAsync();
            }
        }

        #region TucsonEventInterface implementation

        /// <summary>
        /// Sent by Tucson when a previously connected tombstone interface encounters a connection error or timeout.
        /// </summary>
        /// <param name="tombstoneInterface">The handle of the TombstoneInterface that experienced the error.</param>
        public void OnConnectionLost(TombstoneInterface tombstoneInterface)
        {
            Decoder existingDecoder = Configuration.Decoders.Values.FirstOrDefault(d => d.Is(tombstoneInterface));
            Log.Debug($"Decoder {existingDecoder?.IP} connection lost");
        }

        /// <summary>
        /// Sent by Tucson server when a tombstone device is discovered on the network.
        /// </summary>
        /// <param name="tombstoneInterface">The discovered tombstone interface handle.</param>
        public void OnDiscovered(TombstoneInterface tombstoneInterface)
        {
            // Nothing required here since we have whitelisted IP addresses
            Log.Debug("OnDiscovered was called.");
        }

        /// <summary>
        /// A new error message has been received from Tucson.
        /// </summary>
        /// <param name="errmsg">The error message.</param>
        public void OnError(string errmsg)
        {
            // This doesn't report any useful information about what happened, since this call is not connected to a specific decoder.
            Log.DebugFormat1("Decoder error encountered: {0}", errmsg);

            Messenger.Default.Send(new DecoderErrorMessage("The system encountered a decoder error.", errmsg));
        }

        private void DecoderError(object sender, DecoderErrorEventArgs e)
        {
            Decoder decoder = sender as Decoder;
            if (decoder != null)
            {
                // Unsubscribed first so a repeated error from the same decoder does not remove and
                // dispose it twice.
                decoder.Error -= DecoderError;
                Configuration.Decoders.Remove(decoder.Monitor.Id);
                ReleaseDecoder(decoder, decoder.GetTombstoneInterface());
            }

            Messenger.Default.Send(new DecoderErrorMessage($"An error occured on decoder {e.DecoderId}.", e.ErrorMessage));
        }

        private void LocalDecoderError(object sender, DecoderErrorEventArgs e)
        {
            (sender as LocalDecoder)?.StartUp();
            Messenger.Default.Send(new DecoderErrorMessage($"An error occured on decoder {e.DecoderId}.", e.ErrorMessage));
        }
        #endregion TucsonEventInterface implementation

        public bool IsDecoderConnected(int monitorId)
        {
            // An enhanced decoder counts only while actually connected; the local decoder counts
            // whenever it holds the monitor.
            bool isConnected = Configuration.Decoders?.Any(c => c.Value.IsConnectedToMonitor(monitorId) && c.Value.IsConnected) ?? false;
            if (!isConnected)
            {
                isConnected = Configuration.LocalDecoder?.IsConnectedToMonitor(monitorId) ?? false;
            }
            return isConnected;
        }

        /// <summary>
        /// Reboot a decoder. 
        /// </summary>
        /// <param name="config">The monitor configuration whose decoder is to be rebooted.</param>
        public async Task RebootDecoder(MonitorConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (Configuration.Decoders.TryGetValue(config.Monitor.Id, out Decoder decoder))
            {
                await decoder.Reboot();
            }
        }

        /// <summary>
        /// Restore default decoder settings. 
        /// </summary>
        /// <param name="config">The monitor configuration whose decoder is to be restored.</param>
        public async Task RestoreDecoderDefaults(MonitorConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (Configuration.Decoders.TryGetValue(config.Monitor.Id, out Decoder decoder))
            {
                await decoder.RestoreDefaults();
            }
        }

        public void Dispose()
        {
            Log.Debug("Disposing decoder factory.");
            // Streams are cleared while the API still exists; after Destruct the decoders can no
            // longer be reached.
            RemoveAllStreamsAndGraphics();
            TucsonApi.Destruct();
            foreach (Decoder decoder in Configuration.Decoders.Values)
            {
                decoder.Dispose();
            }
            Configuration.LocalDecoder?.Dispose();
            Configuration.AudioDecoder?.Dispose();
            Configuration.ExportDecoder?.Dispose();
            _videoEventSubscriberFactory.Dispose();
        }

        public void RemoveAllStreamsAndGraphics()
        {
            Log.Debug("Removing all streams and graphics from local and enhanced decoders.");
            Configuration.AudioDecoder?.RemoveAllAudio();
            foreach (Decoder decoder in Configuration.Decoders.Values)
            {
                // Not awaited, so removal requests are only started before the API is torn down.
                decoder.RemoveAllVideoAndGraphics();
            }
            Configuration.LocalDecoder?.RemoveAllVideoAndGraphics();
        }

        private IPEndPoint GetDecodersIpEndPoint(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                // Callers pass the null endpoint on to AddTombstone, which ends as a connection
                // failure.
                return null;
            }

            return new IPEndPoint(ipAddress, RemoteSysPort);
        }

        /// <summary>
        /// Helper property to determine if we are currently configured to use decoders
        /// </summary>
        public bool HasEnhancedDecoders
        {
            get
            {
                return Configuration.MonitorConfigurations.Any(p => p.ConnectionOption == ConnectionOption.Decoder);
            }
        }

        /// <summary>
        /// Removes all enhanced decoders and adds them all to the local decoder.
        /// </summary>
        /// <returns>
        /// A handle to the Task associated with this operation.
        /// </returns>
        public Task RemoveAllEnhancedDecoders()
        {
            var tasks = new List<Task>();
            // The list is copied first because each removal changes ConnectionOption on the
            // configs being iterated.
            Configuration.MonitorConfigurations.Where(mc => mc.ConnectionOption == ConnectionOption.Decoder).ToList().ForEach(mc =>
            {
                    tasks.Add(RemoveEnhancedDecoderAndAddLocal(mc));
            });
            return Task.WhenAll(tasks);
        }

        private async Task RemoveEnhancedDecoderAndAddLocal(MonitorConfig mc)
        {
            try
            {
                await RemoveDecoder(mc, true);
                // Switching to Direct makes AddDecoder take the local branch and put the monitor
                // back on the local decoder.
                mc.ConnectionOption = ConnectionOption.Direct;
                await AddDecoder(mc);
            }
            catch (Exception e)
            {
                // Failures are logged per monitor so one bad decoder does not fail the whole
                // WhenAll.
                Log.DebugException(e);
            }
        }
    }
}
