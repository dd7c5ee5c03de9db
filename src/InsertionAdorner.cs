/*
 * Draws a drag-and-drop insertion marker: a horizontal grey line at a given height across the
 * adorned element, with a filled triangle at each end pointing inward. The pen and triangle
 * geometry are built once, frozen and shared by all instances. Each marker adds itself to its
 * adorner layer when constructed and leaves it on Detach.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace WinLibrarian {
    public class InsertionAdorner : Adorner {
        static InsertionAdorner ()
        {
            pen = new Pen ();
            pen.Brush = Brushes.Gray;
            pen.Thickness = 2;
            pen.Freeze ();

            // The segments have isStroked false, so only the triangle's fill is drawn.
            var seg1 = new LineSegment (new System.Windows.Point (0, -5), false);
            seg1.Freeze ();

            var seg2 = new LineSegment (new System.Windows.Point (0, 5), false);
            seg2.Freeze ();

            // The triangle's tip is at (5,0) and its base runs from (0,-5) to (0,5), so it points
            // toward +X with its base on the origin.
            var figure = new PathFigure ();
            figure.StartPoint = new System.Windows.Point (5, 0);
            figure.Segments.Add (seg1);
            figure.Segments.Add (seg2);
            figure.Freeze ();

            triangle = new PathGeometry ();
            triangle.Figures.Add (figure);
            triangle.Freeze ();
        }

        public InsertionAdorner (UIElement adornedElement, AdornerLayer adornerLayer,
                                 System.Windows.Point p)
            : base (adornedElement)
        {
            this.adornerLayer = adornerLayer;
            this.IsHitTestVisible = false;
            // Only Location.Y is used when drawing; the X coordinate is ignored.
            Location = p;
            this.adornerLayer.Add (this);
        }

        protected override void OnRender (DrawingContext drawingContext)
        {
            System.Windows.Point startPoint, endPoint;
            CalculateStartAndEndPoint (out startPoint, out endPoint);

            drawingContext.DrawLine (pen, startPoint, endPoint);
            DrawTriangle (drawingContext, startPoint, 0);
            // A 180-degree rotation flips the right-pointing triangle, so at the end point it also
            // points back toward the line.
            DrawTriangle (drawingContext, endPoint, 180);
        }

        void DrawTriangle (DrawingContext drawingContext, System.Windows.Point origin, double angle)
        {
            // The rotation is pushed after the translation, so it turns the triangle about its own
            // base before the triangle is moved to origin; the two Pops undo both transforms.
            drawingContext.PushTransform (new TranslateTransform (origin.X, origin.Y));
            drawingContext.PushTransform (new RotateTransform (angle));
            drawingContext.DrawGeometry (pen.Brush, null, triangle);
            drawingContext.Pop ();
            drawingContext.Pop ();
        }
        void CalculateStartAndEndPoint (out System.Windows.Point startPoint, out System.Windows.Point endPoint)
        {
            // The line runs from x = 0 to 20 pixels short of the element's right edge; for
            // example, a width of 300 gives an end X of 280.
            var width = AdornedElement.RenderSize.Width - 20;

            startPoint = new System.Windows.Point ();
            endPoint = new System.Windows.Point ();

            endPoint.X = width;
            startPoint.Y = this.Location.Y;
            endPoint.Y = this.Location.Y;
        }

        public void Detach ()
        {
            this.adornerLayer.Remove (this);
        }
        System.Windows.Documents.AdornerLayer adornerLayer;
        static Pen pen;
        static PathGeometry triangle;
        System.Windows.Point Location;
    }
}
