namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// Hands out the immersive PTZ operations of a video.
    /// </summary>
    public interface IImmersivePtzOperationsFactory
    {
        /// <summary>
        /// The operations for the source's controller (one per controller), or null if it has none.
        /// </summary>
        IImmersivePtzOperations Get(IHaveTucsonController tucsonControllerSource);
    }
}
