using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.Common.Threading
{
    /// <summary>
    /// A task with a name and the id of what it works on, for logging. It does not start by
    /// itself: a task loop runs it.
    /// </summary>
    public class NamedTask : Task
    {
        private readonly Stopwatch _age = Stopwatch.StartNew();

        /// <summary>
        /// Cancelling the source before the task has run makes it cancelled instead.
        /// </summary>
        public NamedTask(Action action, string name, CancellationTokenSource cancellationSource, string relatedId)
            : base(action, cancellationSource.Token)
        {
            Name = name;
            RelatedId = relatedId;
        }

        public string Name { get; }

        public string RelatedId { get; }

        /// <summary>
        /// The time since the task was made.
        /// </summary>
        public TimeSpan Age => _age.Elapsed;
    }
}
