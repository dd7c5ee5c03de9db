using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace WinLibrarian
{
    /// <summary>
    /// Draws watermark content at half opacity over a Control. The adorned element must be a
    /// Control, or the Control property's cast throws.
    /// </summary>
    internal class WatermarkAdorner : Adorner
    {
        private readonly ContentPresenter contentPresenter;

        /// <summary>
        /// Initializes a new instance of the <see cref="WatermarkAdorner"/> class.
        /// </summary>
        /// <param name="adornedElement">Le <see cref="UIElement"/> sur lequel est tracé le <see cref="Adorner"/></param>
        /// <param name="watermark">Le <see cref="object"/> is a <see cref="string"/>, <see cref="Brush"/>, <see cref="Image"/> ou <see cref="Visual"/>.</param>
        public WatermarkAdorner(UIElement adornedElement, object watermark) : base(adornedElement)
        {
            // Not hit-testable, so clicks and focus go through to the control underneath.
            this.IsHitTestVisible = false;

            this.contentPresenter = new ContentPresenter();
            this.contentPresenter.Content = watermark;
            this.contentPresenter.Opacity = 0.5;
            // Offsets by the control's left and top margin plus padding, so the watermark starts
            // where the control's content does.
            this.contentPresenter.Margin = new Thickness(Control.Margin.Left + Control.Padding.Left, Control.Margin.Top + Control.Padding.Top, 0, 0);

            // Items controls other than ComboBox get the watermark centred; all others keep it at
            // the top-left offset.
            if (this.Control is ItemsControl && !(this.Control is ComboBox))
            {
                this.contentPresenter.VerticalAlignment = VerticalAlignment.Center;
                this.contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
            }

            // Ties the watermark's visibility to the control's IsVisible, so it disappears
            // whenever the control is hidden or collapsed.
            Binding binding = new Binding("IsVisible");
            binding.Source = adornedElement;
            binding.Converter = new BooleanToVisibilityConverter();
            this.SetBinding(VisibilityProperty, binding);
        }

        /// <summary>
        /// Obtient le nombre de décor se trouvant dans l'arborescence visuelle.
        /// </summary>
        protected override int VisualChildrenCount
        {
            // The presenter is the only visual child, which is why GetVisualChild ignores index.
            get { return 1; }
        }

        /// <summary>
        /// Obtient le <see cref="Control"/> situé dans le <see cref="AdornerLayer"/>.
        /// </summary>
        private Control Control
        {
            get { return (Control)this.AdornedElement; }
        }

        /// <summary>
        /// Retourne l'enfant des décors au niveau de l'index spécifié.
        /// </summary>
        /// <param name="index">Position de l'enfant des décors à renvoyer.</param>
        /// <returns>Le <see cref="Visual"/>child of the <see cref="Adorner"/></returns>
        protected override Visual GetVisualChild(int index)
        {
            return this.contentPresenter;
        }

        /// <summary>
        /// Implémente la mesure de base des décors.
        /// </summary>
        /// <param name="constraint">Contrainte de disposition. Un décor ne devrait jamais retourner une <see cref="Size"/> plus grande que la valeur de contrainte.</param>
        /// <returns>La taille dont le décor a besoin.</returns>
        protected override Size MeasureOverride(Size constraint)
        {
            // Measures to the control's rendered size, not the constraint, so the watermark covers
            // the whole control.
            this.contentPresenter.Measure(Control.RenderSize);
            return Control.RenderSize;
        }

        /// <summary>
        /// Définit la position finale des contrôles enfants du <see cref="Adorner"/> fourni.
        /// </summary>
        /// <param name="finalSize">Taille que le parent utilise pour disposer le décor et ses enfants.</param>
        /// <returns>La taille réelle utilisée.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            this.contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
