using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;

namespace Dranetia.Phoenix.UI.Tucson.UpdateManagers
{
    /// <summary>
    /// UpdateManagers are responsible for implementing helper methods 
    /// to request updates of some state information for their corresponding domain (ex. profile, e-map). 
    /// </summary>
    /// <typeparam name="T">The type of item to be updated (ex. camera or imap)</typeparam>
    public interface IUpdateManager<T>
    {
        /// <summary>
        /// Asks for fresh state information for the given item, such as a camera or a map. The
        /// MvvmLight messaging import suggests the result may be published as a message rather than
        /// returned, since the Task carries no value.
        /// </summary>
        Task Update(T source);
    }
}
