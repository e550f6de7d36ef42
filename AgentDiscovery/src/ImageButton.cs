/*
 * Button subclass that exposes an image source and a mouse-over effect string as dependency
 * properties for a template to bind.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;

	public class ImageButton : Button {
		public static DependencyProperty ImageSourceProperty = DependencyProperty.Register(
			"ImageSource",
			typeof(ImageSource), typeof(ImageButton));

		public static DependencyProperty MouseOverEffectProperty = DependencyProperty.Register(
			"MouseOverEffect",
			typeof(string), typeof(ImageButton));

		/// <summary>
		/// The default style key is not overridden here, so Button's default style applies unless a
		/// style is set explicitly.
		/// </summary>
		static ImageButton() { }

		public ImageSource ImageSource {
			get { return (ImageSource)this.GetValue(ImageSourceProperty); }
			set { this.SetValue(ImageSourceProperty, value); }
		}

		public string MouseOverEffect {
			get { return (string)this.GetValue(MouseOverEffectProperty); }
			set { this.SetValue(MouseOverEffectProperty, value); }
		}
	}
}
