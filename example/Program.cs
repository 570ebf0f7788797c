using System;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Transport;

namespace Dranetia.Phoenix.UI.Tucson.Example
{
    /// <summary>
    /// The host's part: creates the module's classes, starts the decoder service, and stops it on
    /// Enter or at the end of input. Usage: Example.exe &lt;configuration file&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var configuration = new TucsonConfig(args.Length > 0 ? args[0] : "tucson.config");
            var subscriberFactory = new VideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory());
            var factory = new DecoderFactory(configuration, new MonitorManager(), subscriberFactory, new DefaultDispatcher());
            var server = new TombstoneServer(factory, configuration);
            int exitCode = 0;
            try
            {
                server.StartAsync().Wait();
                Console.WriteLine("Decoder service started. Press Enter to stop.");
            }
            catch (AggregateException e)
            {
                Console.WriteLine("Decoder service started with errors: " + e.Flatten().InnerException?.Message);
                exitCode = 1;
            }

            Console.ReadLine();
            server.Stop();
            subscriberFactory.Dispose();
            Console.WriteLine("Decoder service stopped.");
            return exitCode;
        }
    }
}
