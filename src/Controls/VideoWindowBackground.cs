using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    /// <summary>
    /// Paints black under each tracked overlay panel, following the panel's position and size, so
    /// the area where the video shows stays dark until the video covers it.
    /// </summary>
    public class VideoWindowBackground : FrameworkElement
    {
        private readonly List<OverlayPanel> _panels = new List<OverlayPanel>();
        private List<Rect> _areas = new List<Rect>();

        public VideoWindowBackground()
        {
            IsHitTestVisible = false;
            // LayoutUpdated is raised for any layout pass, whatever element it is subscribed on.
            LayoutUpdated += (sender, e) => UpdateAreas();
        }

        /// <summary>
        /// Starts painting under the panel until it is unloaded; tracking a panel twice does
        /// nothing.
        /// </summary>
        public void Track(OverlayPanel panel)
        {
            if (_panels.Contains(panel))
            {
                return;
            }

            _panels.Add(panel);
            panel.Unloaded += Panel_Unloaded;
            UpdateAreas();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            var panel = (OverlayPanel)sender;
            panel.Unloaded -= Panel_Unloaded;
            _panels.Remove(panel);
            UpdateAreas();
        }

        /// <summary>
        /// Repaints only when an area moved or changed size: repainting from every layout pass
        /// would cause another layout pass without end.
        /// </summary>
        private void UpdateAreas()
        {
            var areas = _panels
                .Where(p => p.IsVisible && p.FindCommonVisualAncestor(this) != null)
                .Select(p => new Rect(p.TranslatePoint(new Point(0, 0), this), p.RenderSize))
                .ToList();

            if (!areas.SequenceEqual(_areas))
            {
                _areas = areas;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            foreach (Rect area in _areas)
            {
                drawingContext.DrawRectangle(Brushes.Black, null, area);
            }
        }
    }
}
