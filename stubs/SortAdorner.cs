// Stand-in for std.Library's SortAdorner (outside code that is not here): draws a small
// triangle at the right of the adorned element, pointing up for ascending, down for descending.
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace std.Library
{
    public class SortAdorner : Adorner
    {
        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            Direction = dir;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Size size = AdornedElement.RenderSize;
            if (size.Width < 20)
                return;
            double x = size.Width - 12, y = (size.Height - 5) / 2;
            Point tip = Direction == ListSortDirection.Ascending ? new Point(x + 4, y) : new Point(x + 4, y + 5);
            double baseY = Direction == ListSortDirection.Ascending ? y + 5 : y;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(tip, true, true);
                ctx.LineTo(new Point(x, baseY), true, false);
                ctx.LineTo(new Point(x + 8, baseY), true, false);
            }
            drawingContext.DrawGeometry(Brushes.Gray, null, geometry);
        }
    }
}
