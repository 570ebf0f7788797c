using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Transport;

namespace Dranetia.Phoenix.UI.Tucson.Example
{
    /// <summary>
    /// The host's part: creates the module's classes, starts the decoder service, and stops it on
    /// Enter or at the end of input. Usage: Example.exe &lt;configuration file&gt;
    /// The module is called from one UI thread, as the client does, so its awaits continue there.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var configuration = new TucsonConfig(args.Length > 0 ? args[0] : "tucson.config");
            var subscriberFactory = new VideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory());
            var factory = new DecoderFactory(configuration, new MonitorManager(), subscriberFactory, new DefaultDispatcher());
            var server = new TombstoneServer(factory, configuration);
            int exitCode = 0;

            async void Host()
            {
                var start = server.StartAsync();
                try
                {
                    await start;
                    Console.WriteLine("Decoder service started. Press Enter to stop.");
                }
                catch (Exception)
                {
                    Console.WriteLine("Decoder service started with errors: " + start.Exception.Flatten().InnerException?.Message);
                    exitCode = 1;
                }

                // Input is read off the UI thread; the service stops on it.
                await Task.Run(() => Console.ReadLine());
                server.Stop();
                subscriberFactory.Dispose();
                Console.WriteLine("Decoder service stopped.");
                Application.ExitThread();
            }

            Host();
            Application.Run();
            return exitCode;
        }
    }
}
