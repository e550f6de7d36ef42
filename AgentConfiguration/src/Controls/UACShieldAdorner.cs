using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Controls
{
	public class UACShieldAdorner : Adorner
	{
		private ImageSource uacsa_image_source;
		private FrameworkElement uacsa_adorned_element;

		public UACShieldAdorner(FrameworkElement adornedElement, ImageSource shieldImage)
			: base(adornedElement)
		{
			uacsa_adorned_element = adornedElement;
			uacsa_image_source = shieldImage;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// Leaves 4 px above and below. For a 30 px element and a 16x16 image, size is 16,
			// offsetTop 7, and the rect is (4, 7, 16, 16).
			var iconHeight = uacsa_adorned_element.ActualHeight - 8;
			//calculate coordinates for display the label emblem
			// (at the left side of the adorned element and at the middle of the element's height)
			base.OnRender(drawingContext);

			// if visible and 8 pixels less then the height of the adorned element visible
			if (uacsa_adorned_element.Visibility == Visibility.Visible && iconHeight > 0)
			{
				double size = Math.Min(iconHeight, uacsa_image_source.Height);
				double offsetTop = (uacsa_adorned_element.ActualHeight - size) / 2;

				// Width is scaled by size over image height, keeping the image's aspect ratio.
				Rect renderRect = new Rect(4, offsetTop, uacsa_image_source.Width * size / uacsa_image_source.Height, size);
				drawingContext.DrawImage(uacsa_image_source, renderRect);
			}
		}
	}
}
