using System;
using System.Reactive.Subjects;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Hands each pushed time to the current subscribers. Pushes may come from several decoder
    /// threads at once; subscribers see them one at a time. Disposing completes the subscribers.
    /// </summary>
    public class TimestampProvider : ITimestampProvider
    {
        private readonly ISubject<StreamTime> _times = Subject.Synchronize(new Subject<StreamTime>());

        public void Push(StreamTime time)
        {
            _times.OnNext(time);
        }

        public IDisposable Subscribe(IObserver<StreamTime> observer)
        {
            return _times.Subscribe(observer);
        }

        public void Dispose()
        {
            _times.OnCompleted();
        }
    }
}
