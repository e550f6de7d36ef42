namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Threading;

	/// <summary>
	/// Image that draws a radar sweep and turns it while the control is loaded. The timer is started
	/// here, stopped when the control is unloaded and started again when it is loaded.
	/// </summary>
	public class ScanImage : Image {
		private readonly DispatcherTimer animationTimer = new DispatcherTimer();

		public ScanImage() {
			// Create the rotating radar line

			DrawingGroup myDrawingGroup = new DrawingGroup();

			myDrawingGroup.Transform = new RotateTransform(0, 0, 0);

			// The transparent 150-radius circle fixes the drawing's bounds, so the image size
			// stays the same as the lines rotate.
			EllipseGeometry blankCircle = new EllipseGeometry(new Point(0, 0), 150, 150);

			myDrawingGroup.Children.Add(
				new GeometryDrawing(new SolidColorBrush(Colors.Transparent), null, blankCircle));

			float brushAlpha = 1.0f;

			// Sixteen trail lines 7.5 degrees apart (360/48), each fading by 0.8: alpha goes 1,
			// 0.8, 0.64 and so on, down to about 0.035 on the last.
			for(int i = 0; i < 16; i++) {
				RotateTransform myRotateTransform = new RotateTransform(-360.0 * i / 48, 0, 0);
				// Only the leading line starts near the centre at 10. The trail lines start at 62.
				LineGeometry lineGeo =
					new LineGeometry(new Point(i == 0 ? 10 : 62, 0), new Point(100, 0), myRotateTransform);
				Color tempCol = Color.FromScRgb(brushAlpha, 255, 255, 255);
				LinearGradientBrush lineBrush =
					new LinearGradientBrush(Color.FromScRgb(tempCol.ScA * 0.125f, 255, 255, 255), tempCol, 0.0);
				GeometryDrawing lineDrawing = new GeometryDrawing(null, new Pen(lineBrush, 4), lineGeo);
				lineDrawing.Freeze();
				myDrawingGroup.Children.Add(lineDrawing);
				brushAlpha *= 0.8f;
			}

			DrawingImage myDrawingImage = new DrawingImage(myDrawingGroup);

			this.Source = myDrawingImage;

			// rotation animation

			this.animationTimer.Interval = TimeSpan.FromMilliseconds(80);
			this.animationTimer.Tick += (s, e) => {
				RotateTransform rt = myDrawingGroup.Transform as RotateTransform;
				double angle = rt.Angle + 7.5;
				// Keeps the angle at or below 360 so it never grows without bound.
				rt.Angle = angle > 360 ? angle - 360 : angle;
			};

			this.animationTimer.Start();
			this.Loaded += (s, e) => this.animationTimer.Start();
			this.Unloaded += (s, e) => this.animationTimer.Stop();
		}
	}
}
