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
        /// Asks for fresh state information for the given item, such as a camera or a map.
        /// </summary>
        Task Update(T source);
    }
}
