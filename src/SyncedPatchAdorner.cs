/*
 * Marks an element as synced by laying a translucent gradient tint over its whole render area,
 * with a very thin grey border. The brush and pen are built once, frozen and shared by every
 * instance. The adorner is not hit-testable, joins its layer on construction and is removed with
 * Detach.
 */
using System.Collections.Generic;

using System.Windows;
using System.Windows.Documents;

using System.Windows.Media;
using System.Windows.Controls;

namespace WinLibrarian
{
    public class SyncedPatchAdorner : Adorner {
        public SyncedPatchAdorner (UIElement adornedElement,
                                   AdornerLayer adornerLayer) : base(adornedElement)
        {
            _AdornerLayer = adornerLayer;
            IsHitTestVisible = false ;
            _AdornerLayer.Add (this);
        }

        public void Detach ()
        {
            _AdornerLayer.Remove(this);
        }

        // override render to draw a translucent rect on top of the element
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // The overlay always matches the element's current RenderSize, starting at (0,0).
            var r = new Rect(AdornedElement.RenderSize);
            drawingContext.DrawRectangle(_Brush, _Pen, r);

            return;
        }

        static SyncedPatchAdorner ()
        {
            // An angle of 90 degrees runs the gradient from top to bottom, fading from alpha 100
            // to alpha 25 so the tint is strongest at the top.
            _Brush =   new LinearGradientBrush(Color.FromArgb(100, 0xe1, 0xe1, 0),
                                               Color.FromArgb(25, 0xf5, 0xf5, 0),
                                               90);
            
            _Pen = new Pen (Brushes.Gray, 0.1);

            _Brush.Freeze ();
            _Pen.Freeze ();
        }

        AdornerLayer _AdornerLayer;
        static LinearGradientBrush _Brush;
        static Pen _Pen;
    }
}
