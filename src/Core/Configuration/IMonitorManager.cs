using System.Collections.Generic;

namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// The monitors of this workstation.
    /// </summary>
    public interface IMonitorManager
    {
        /// <summary>
        /// Every monitor; exactly one is primary.
        /// </summary>
        IEnumerable<Monitor> Monitors { get; }
    }
}
