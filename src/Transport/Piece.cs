using System;

namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    /// <summary>
    /// A part of a layout placed on a monitor, as one of a batch of pieces.
    /// </summary>
    public abstract class Piece
    {
        protected Piece(Region location, Guid batchId)
        {
            Location = location;
            BatchId = batchId;
        }

        public Region Location { get; }

        public Guid BatchId { get; }
    }
}
