/*
 * Supplies a bindable attached property for a WPF PasswordBox, whose Password is not a dependency
 * property. A change to the attached value is written into the box, and user edits are copied back
 * into the attached value. A per-thread flag stops that copy-back from rewriting the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;
using Keyboard = System.Windows.Input.Keyboard;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Helper
{
	public class PasswordBoxService
	{
		public static readonly DependencyProperty PasswordTextProperty = DependencyProperty.RegisterAttached(
			"PasswordText",
			typeof(string),
			typeof(PasswordBoxService), new FrameworkPropertyMetadata("*****", OnPasswordChanged));
		/// <summary>
		/// Being ThreadStatic, the flag is kept separately on each thread that uses the property.
		/// </summary>
		[ThreadStatic]
		private static bool _isUpdating = false;

		public static string GetPasswordText(DependencyObject d)
		{
			return (string)d.GetValue(PasswordTextProperty);
		}

		public static void SetPasswordText(DependencyObject d, string value)
		{
			d.SetValue(PasswordTextProperty, value);
		}

		private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var passwordBox = d as PasswordBox;
			if (passwordBox != null && !_isUpdating)
			{
				// Removing the handler first avoids duplicate subscriptions. It also means the
				// PasswordChanged handler is attached only after the attached value first changes
				// from its default.
				passwordBox.PasswordChanged -= PasswordChanged;
				passwordBox.Password = Convert.ToString(e.NewValue);
				passwordBox.PasswordChanged += PasswordChanged;
			}
		}

		private static void PasswordChanged(object sender, RoutedEventArgs e)
		{
			var passwordBox = sender as PasswordBox;
			if (passwordBox != null)
			{
				// Set so that OnPasswordChanged skips assigning Password back into the box during
				// the user's own edit.
				_isUpdating = true;
				SetPasswordText(passwordBox, passwordBox.Password);
				_isUpdating = false;
			}
		}
	}
}
