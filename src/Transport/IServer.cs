using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    /// <summary>
    /// A service of the module that is started and stopped with it.
    /// </summary>
    public interface IServer
    {
        Task StartAsync();

        void Stop();
    }
}
