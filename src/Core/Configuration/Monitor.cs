using System.Drawing;

namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// A monitor of this workstation, driven either directly or through an enhanced decoder.
    /// Monitors are equal when their ids are, so a monitor read from the configuration matches
    /// the one the monitor manager reports.
    /// </summary>
    public class Monitor
    {
        /// <summary>
        /// The monitor's number; screens are numbered from 1, so the default 0 stands for no
        /// particular monitor.
        /// </summary>
        public int Id { get; set; }

        public bool IsPrimary { get; set; }

        /// <summary>
        /// Position and size in desktop pixels; empty when unknown.
        /// </summary>
        public Rectangle Bounds { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Monitor other && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public override string ToString()
        {
            return $"Monitor {Id}{(IsPrimary ? " (primary)" : "")} {Bounds.Width}x{Bounds.Height}";
        }
    }
}
