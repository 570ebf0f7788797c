using System;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Listens to one decoder's events and passes them on to its videos, audio and exports.
    /// </summary>
    public interface IVideoEventSubscriber : IDisposable
    {
        DecoderBase Decoder { get; }

        IExportTo ExportDecoder { get; set; }

        IAudioEventHandler AudioEventHandler { get; set; }
    }
}
