/*
 * Piece that pairs a Video and a DecoderBase with the location and batch id given to the Piece
 * base; both properties are fixed at construction.
 */
using System;
using System.Windows;
using Dranetia.Phoenix.UI.Tucson.Core;

namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    public class VideoPiece : Piece
    {
        public VideoPiece(Video video, DecoderBase decoder, Region location, Guid batchId)
            : base(location, batchId)
        {
            Decoder = decoder;
            Video = video;
        }

        public DecoderBase Decoder { get; }

        public Video Video { get; }
    }
}
