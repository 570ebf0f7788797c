namespace Dranetia.Phoenix.UI.Tucson.Core
{
    using System.Threading.Tasks;
    using Configuration;
    using Phoenix.Common.Logging;
    using Phoenix.Common.Threading;

    /// <summary>
    /// DecoderFactory that emulates the functionality of NoEnhancedDecoder/PrimaryDecoder interop.
    /// (eg. Windows versions prior to Windows 7/Surface)
    /// - Assumes a primary decoder is provided by Tucson Command &amp; Control mini-xs
    /// - Startups consist of only secondary decoder configurations
    /// - All in-wall monitors are managed as secondary decoders
    /// </summary>
    public class NoEnhancedDecoderFactory : DecoderFactory
    {
        /// <inheritdoc />
        public NoEnhancedDecoderFactory(
            ITucsonConfig configuration,
            IMonitorManager monitorManager,
            IVideoEventSubscriberFactory videoEventSubscriberFactory,
            IDispatcher dispatcher)
            : base(configuration, monitorManager, videoEventSubscriberFactory, dispatcher)
        {
        }

        /// <inheritdoc />
        public override Task AddDecoder(MonitorConfig config)
        {
            // NO-OP: Don't add primary decoders as the Tucson Command & Control Primary Display will provide them.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task DisconnectDecoder(MonitorConfig config)
        {
            // NO-OP: Don't configure primary decoders as the Tucson Command & Control Primary Display will configure them.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override void AddLocalSecondaryMonitors()
        {
            // No support for local decoders as all secondary monitors are out-of-process on the unit itself.
            foreach (var monitor in this.MonitorManager.Monitors)
            {
                // Primary monitors are skipped because the unit's primary display drives them.
                // Only the other monitors are listed for the local decoder.
                if (!monitor.IsPrimary)
                {
                    Log.Debug($"Adding monitor with ID={monitor.Id} local decoder.");
                    // The null-conditionals make this a no-op when there is no local decoder or
                    // monitor list, so those monitors are then not listed at all.
                    this.Configuration.LocalDecoder?.Monitors?.Add(monitor);
                }
            }
        }

        /// <inheritdoc />
        protected override void AddExportDecoder(DecoderBase decoder, IVideoEventSubscriber subscriber)
        {
            Log.Debug($"Adding export 'decoder'");
            // The exporter shares the decoder's interface, so export commands and events go over
            // that decoder's connection to the unit.
            var exporter = new ExportDecoder(decoder.GetTombstoneInterface());
            this.Configuration.Add(exporter);
            // The exporter is both added to the configuration and set on the subscriber, so unit
            // events reach it through the subscriber.
            subscriber.ExportDecoder = exporter;
        }
    }
}
