using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// The workstation's screens as monitors, numbered from 1 in the order the system lists them.
    /// Read again on each use, so monitors added or removed since are seen.
    /// </summary>
    public class MonitorManager : IMonitorManager
    {
        public IEnumerable<Monitor> Monitors => Screen.AllScreens.Select((screen, index) =>
            new Monitor { Id = index + 1, IsPrimary = screen.Primary, Bounds = screen.Bounds }).ToList();
    }
}
