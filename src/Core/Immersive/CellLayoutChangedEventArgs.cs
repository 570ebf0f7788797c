/*
 * Carries an immersive cell's new split to handlers of the CellLayoutChanged event, fixed at
 * construction.
 */
using System;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    public class CellLayoutChangedEventArgs : EventArgs
    {
        public CellLayoutChangedEventArgs(CellLayout newLayout)
        {
            NewLayout = newLayout;
        }

        public CellLayout NewLayout { get; }
    }
}
