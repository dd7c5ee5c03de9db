/*
 * Outlines a horizontal band of an element with a 2-pixel grey rectangle to show that the dropped
 * item will overwrite that row. The band spans heights Y to Y+H, and its left and right edges are
 * inset from the element. The adorner joins its layer when constructed and leaves on Detach.
 */
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;

namespace WinLibrarian {
    public class OverwriteAdorner : Adorner {
        static OverwriteAdorner ()
        {
            pen = new Pen ();
            pen.Brush = Brushes.Gray;
            pen.Thickness = 2;
            pen.Freeze ();
        }

        public OverwriteAdorner (UIElement adornedElement, AdornerLayer adornerLayer,
                                 double y,
                                 double h)
            : base (adornedElement)
        {
            Y = y;
            H = h;
            this.adornerLayer = adornerLayer;
            this.IsHitTestVisible = false;
            this.adornerLayer.Add (this);
        }

        /// <summary>
        /// Fills the four corners clockwise from top-left; for example, width 300, Y 40 and H 20
        /// give (4,40), (280,40), (280,60) and (4,60).
        /// </summary>
        void CalculateRect (Point [] points)
        {
            var width = AdornedElement.RenderSize.Width - 20;

            points [0].X = 4;
            points [0].Y = Y;

            points [1].X = width;
            points [1].Y = points [0].Y;

            points [2].X = points [1].X;
            points [2].Y = Y + H;

            points [3].X = points [0].X;
            points [3].Y = points [2].Y;
        }

        protected override void OnRender (DrawingContext drawingContext)
        {
            // The four lines are drawn separately, closing the outline back at the first corner.
            var r = new Point [4];
            CalculateRect (r);

            drawingContext.DrawLine (pen, r [0], r [1]);
            drawingContext.DrawLine (pen, r [1], r [2]);
            drawingContext.DrawLine (pen, r [2], r [3]);
            drawingContext.DrawLine (pen, r [3], r [0]);
        }

        public void Detach ()
        {
            this.adornerLayer.Remove (this);
        }
        System.Windows.Documents.AdornerLayer adornerLayer;
        static Pen pen;
        double Y;
        double H;
    }
}
