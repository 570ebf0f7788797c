using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The decoders are shared state (one stand-in decoder per address, the local decoder at 127.0.0.1,
// Settings.Default, Messenger.Default): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// Gives each test run its own folder for the stand-in decoders' files (firmware version, FTP
    /// password, syslog), so a run starts from new decoders.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string DecoderFolder = Path.Combine(Path.GetTempPath(), "tucson-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Runs when the test assembly loads, before any test makes a decoder.</summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(DecoderFolder);
            Environment.SetEnvironmentVariable("TUCSON_STANDIN_DIR", DecoderFolder);
        }

        /// <summary>
        /// Runs <paramref name="call"/> as the host calls the module: on a UI thread of its own, where the module's awaits
        /// continue until the call ends (the calls that run several decoder operations at once rely on it).
        /// </summary>
        public static Task OnUiThread(Func<Task> call)
        {
            var done = new TaskCompletionSource<bool>();
            new Thread(() =>
            {
                var uiThread = new UiThreadContext();
                SynchronizationContext.SetSynchronizationContext(uiThread);
                var task = call();
                task.ContinueWith(_ => uiThread.Work.CompleteAdding(), TaskScheduler.Default);
                foreach (var work in uiThread.Work.GetConsumingEnumerable())
                {
                    work();
                }

                if (task.IsFaulted)
                {
                    done.SetException(task.Exception.InnerExceptions);
                }
                else
                {
                    done.SetResult(true);
                }
            }).Start();
            return done.Task;
        }

        /// <summary>Runs what is posted to it on its thread, in order; once that thread is gone, on the thread pool.</summary>
        private sealed class UiThreadContext : SynchronizationContext
        {
            public BlockingCollection<Action> Work { get; } = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    Work.Add(() => callback(state));
                }
                catch (InvalidOperationException)
                {
                    base.Post(callback, state);
                }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks a method the runtime calls when the module loads (declared here: net48 lacks it; C# 9 uses it).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
