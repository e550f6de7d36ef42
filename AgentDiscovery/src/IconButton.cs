/*
 * Button subclass that adds an image source and a text margin as dependency properties for its
 * template to bind. TextMargin defaults to a zero Thickness.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;

	public class IconButton : Button {
		public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource",
			typeof(ImageSource), typeof(IconButton), new UIPropertyMetadata(null));

		public static readonly DependencyProperty TextMarginProperty = DependencyProperty.Register("TextMargin",
			typeof(Thickness), typeof(IconButton), new UIPropertyMetadata(new Thickness()));

		/// <summary>
		/// Points the default style key at this type, so the control looks for a theme style keyed
		/// by IconButton rather than using Button's.
		/// </summary>
		static IconButton() {
			DefaultStyleKeyProperty.OverrideMetadata(typeof(IconButton),
				new FrameworkPropertyMetadata(typeof(IconButton)));
		}


		public ImageSource ImageSource {
			get { return (ImageSource)GetValue(ImageSourceProperty); }
			set { SetValue(ImageSourceProperty, value); }
		}
		public Thickness TextMargin {
			get { return (Thickness)GetValue(TextMarginProperty); }
			set { SetValue(TextMarginProperty, value); }
		}
	}
}
