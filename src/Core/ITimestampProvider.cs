using System;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Publishes the play position that the decoder reports for each stream.
    /// </summary>
    public interface ITimestampProvider : IObservable<StreamTime>, IDisposable
    {
        void Push(StreamTime time);
    }
}
