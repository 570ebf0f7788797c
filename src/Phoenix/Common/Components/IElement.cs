using System;

namespace Dranetia.Phoenix.Common.Components
{
    /// <summary>
    /// An on-screen element made of an overlay to rasterize over a video.
    /// </summary>
    public interface IElement
    {
        Guid Id { get; }

        IRasterizable Overlay { get; }

        IVideoable Video { get; }

        /// <summary>
        /// True once the element can be measured on screen.
        /// </summary>
        bool IsReady { get; }

        bool IsShown { get; }

        RefreshRate RefreshRate { get; }

        event EventHandler RefreshRateChanged;
    }
}
