using Dranetia.Phoenix.UI.Tucson.Controls;
using GalaSoft.MvvmLight.Messaging;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Message sent when a layer is to be raised above all others in the view.
    /// </summary>
    public class LayerRaiseMessage : MessageBase
    {
        /// <summary>
        /// The layer to be raised.
        /// </summary>
        public ILayer Layer { get; private set; }

        /// <summary>
        /// Creates a new LayerRaiseMessage.
        /// </summary>
        /// <param name="layer">The layer to be raised.</param>
        public LayerRaiseMessage(ILayer layer)
        {
            // The layer is fixed at construction; receivers read it but cannot replace it.
            Layer = layer;
        }
    }

    /// <summary>
    /// Message sent when a layer has been removed from the view.
    /// </summary>
    public class LayerRemovedMessage : MessageBase
    {
        /// <summary>
        /// The layer that has been removed.
        /// </summary>
        public ILayer Layer { get; private set; }

        /// <summary>
        /// Creates a new LayerRemovedMessage.
        /// </summary>
        /// <param name="layer">The layer that has been removed.</param>
        public LayerRemovedMessage(ILayer layer)
        {
            // Sent after removal, so receivers should only drop references to this layer, not act
            // on it.
            Layer = layer;
        }
    }
}
