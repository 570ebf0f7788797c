using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DecoderStatus = libTucson.utils.Status;

namespace Dranetia.Phoenix.UI.Tucson.Core.DecoderTasks
{
    /// <summary>
    /// A decoder call waiting in the decoder's task loop. The task is created unstarted and run by
    /// the loop; as a Task&lt;bool&gt; it completes with true when the call succeeded, and Result
    /// gives the call's Status.
    /// </summary>
    public class DecoderTask : Task<bool>
    {
        private readonly Call _call;
        private readonly Stopwatch _age = Stopwatch.StartNew();

        public DecoderTask(Func<DecoderStatus> action, string name, string relatedId) : this(new Call(action), name, relatedId)
        {
        }

        private DecoderTask(Call call, string name, string relatedId) : base(call.Run, TaskCreationOptions.RunContinuationsAsynchronously)
        {
            _call = call;
            Name = name;
            RelatedId = relatedId;
        }

        /// <summary>
        /// The name of the operation (the calling method).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The id of what the call concerns, or null.
        /// </summary>
        public string RelatedId { get; }

        /// <summary>
        /// Time since the task was created.
        /// </summary>
        public TimeSpan Age => _age.Elapsed;

        /// <summary>
        /// The Status of the call. Like Task.Result, waits for the task and throws an
        /// AggregateException if the call threw.
        /// </summary>
        public new DecoderStatus Result
        {
            get
            {
                _ = base.Result;
                return _call.Outcome;
            }
        }

        /// <summary>
        /// For ISwappable: this task took the place of a waiting one, which never runs its own
        /// call: it ends with this task's outcome when this task has run, so whoever awaits it is
        /// not left waiting.
        /// </summary>
        public void Replaced(DecoderTask pending)
        {
            _call.Replaced = pending;
        }

        private sealed class Call
        {
            private Func<DecoderStatus> _action;
            private Exception _failure;

            public Call(Func<DecoderStatus> action)
            {
                _action = action ?? throw new ArgumentNullException(nameof(action));
            }

            public DecoderTask Replaced { get; set; }

            public DecoderStatus Outcome { get; private set; }

            public bool Run()
            {
                try
                {
                    Outcome = _action();
                    return Outcome == DecoderStatus.SUCCESS;
                }
                catch (Exception e)
                {
                    _failure = e;
                    throw;
                }
                finally
                {
                    if (Replaced != null)
                    {
                        Replaced._call._action = () => _failure == null ? Outcome : throw _failure;
                        Replaced.RunSynchronously();
                    }
                }
            }
        }
    }
}
