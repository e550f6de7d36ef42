/*
 * Draws a shield image at the left edge of an adorned WPF element, vertically centred and scaled
 * to fit its height, as an adorner-layer decoration over that element.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Controls
{
    public class UACShieldAdorner : Adorner
    {
        private System.Windows.Media.ImageSource uacsa_image_source;
        private FrameworkElement uacsa_adorned_element;

        public UACShieldAdorner(FrameworkElement adornedElement, ImageSource shieldImage) : base(adornedElement)
        {
            uacsa_adorned_element = adornedElement;
            uacsa_image_source = shieldImage;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Subtracting 8 leaves a margin around the icon, so elements 8 units high or less get
            // no icon at all.
            double iconHeight = uacsa_adorned_element.ActualHeight - 8.0;
            base.OnRender(drawingContext);
            // Nothing is drawn while the element is hidden or collapsed, or when it is too short
            // for the margin.
            if (uacsa_adorned_element.Visibility != Visibility.Visible || iconHeight <= 0.0)
            {
                return;
            }

            // Icon height is capped to the space available and the width is scaled to keep the
            // aspect ratio. Example: item 20 high, 16x16 image: iconHeight=12, size 12,
            // top (20-12)/2=4, rect (4,4,12,12).
            double size = Math.Min(iconHeight, uacsa_image_source.Height);
            double offsetTop = (uacsa_adorned_element.ActualHeight - size) / 2.0;
            // The left offset is fixed at 4, and the width follows the image's own aspect ratio
            // rather than being squared off.
            var rectangle = new Rect(4.0, offsetTop, uacsa_image_source.Width * size / uacsa_image_source.Height, size);
            drawingContext.DrawImage(uacsa_image_source, rectangle);
        }
    }
}
