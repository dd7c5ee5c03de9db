/*
 * Draws a translucent light-grey wash over an element's full render area to mark it as disabled.
 * It registers itself with the given adorner layer on construction and stays until Detach removes
 * it. Because it is not hit-testable, mouse input still reaches the element underneath.
 */
using System.Collections.Generic;

using System.Windows;
using System.Windows.Documents;

using System.Windows.Media;
using System.Windows.Controls;

namespace WinLibrarian
{
    public class DisableAdorner : Adorner
    {
        public DisableAdorner (UIElement adornedElement,
                               AdornerLayer adornerLayer)
            : base(adornedElement)
        {
            _AdornerLayer = adornerLayer;
            // Lets clicks pass through the overlay to the adorned element.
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

            // The rectangle covers the whole element from (0,0) to its RenderSize and is redrawn
            // at each render pass.
            var r = new Rect(AdornedElement.RenderSize);
            drawingContext.DrawRectangle(_Brush, _Pen, r);

            return;
        }

        /// <summary>
        /// One frozen brush is shared by all instances; freezing makes it read-only and usable
        /// across threads. The null pen means no outline is drawn.
        /// </summary>
        static DisableAdorner ()
        {
            _Brush = new SolidColorBrush(Colors.LightGray);
            _Brush.Opacity = 0.6;
            _Brush.Freeze ();

            _Pen = null;
        }

        AdornerLayer _AdornerLayer;
        static Pen _Pen;
        static SolidColorBrush _Brush;
    }
}
