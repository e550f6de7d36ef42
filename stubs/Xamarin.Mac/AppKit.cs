// Stand-in for Xamarin.Mac's AppKit (not served): a plain stand-in of the macOS host with the members BeaconConfig
// and JobSender call. There is no screen: windows, controls and panels keep their state, buttons raise
// their events, alerts and panels print their text and answer the first button / Cancel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		public static NSApplication SharedApplication { get; private set; }

		/// <summary>
		/// Sets up the host: the shared application and a synchronization context for the main thread (the
		/// code's background actions continue on it).
		/// </summary>
		public static void Init()
		{
			SharedApplication ??= new NSApplication();
			if (SynchronizationContext.Current == null)
			{
				SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
			}
		}

		/// <summary>
		/// Runs the application: the delegate (the [Register("AppDelegate")] class of the entry assembly) is
		/// told of the launch; with no screen and no events the run then ends as when the last window closes.
		/// </summary>
		public static void Main(string[] args)
		{
			Init();
			var delegateType = Assembly.GetEntryAssembly()?.GetTypes()
				.FirstOrDefault(t => typeof(NSApplicationDelegate).IsAssignableFrom(t) && !t.IsAbstract);
			if (delegateType == null)
			{
				return;
			}

			var appDelegate = (NSApplicationDelegate)Activator.CreateInstance(delegateType);
			SharedApplication.Delegate = appDelegate;
			appDelegate.DidFinishLaunching(new NSNotification());
			if (!SharedApplication.terminated && appDelegate.ApplicationShouldTerminateAfterLastWindowClosed(SharedApplication))
			{
				SharedApplication.Terminate(null);
			}
		}

		bool terminated;

		public NSApplicationDelegate Delegate { get; set; }

		public void ActivateIgnoringOtherApps(bool flag)
		{
		}

		public void Terminate(NSObject sender)
		{
			if (terminated)
			{
				return;
			}

			if (Delegate != null && Delegate.ApplicationShouldTerminate(this) == NSApplicationTerminateReply.Cancel)
			{
				return;
			}

			terminated = true;
		}
	}

	public enum NSApplicationTerminateReply : ulong
	{
		Cancel = 0,
		Now = 1,
		Later = 2,
	}

	public abstract class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification)
		{
		}

		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
		{
			return false;
		}

		public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
		{
			return NSApplicationTerminateReply.Now;
		}
	}

	public enum NSApplicationActivationOptions : ulong
	{
		ActivateAllWindows = 1,
		ActivateIgnoringOtherApps = 2,
	}

	public class NSRunningApplication : NSObject
	{
		public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication();

		public bool Activate(NSApplicationActivationOptions options)
		{
			return true;
		}
	}

	/// <summary>
	/// Stands in for loading a nib: every [Outlet]/[Export] property of the owner whose type is a view, control or
	/// window gets a new one of that type, then the owner's AwakeFromNib runs.
	/// </summary>
	public static class NibLoader
	{
		public static void Load(NSObject owner)
		{
			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			foreach (var property in owner.GetType().GetProperties(flags))
			{
				if (property.GetCustomAttribute<ExportAttribute>() == null || !property.CanWrite || property.GetValue(owner) != null)
				{
					continue;
				}

				var type = property.PropertyType;
				if (typeof(NSObject).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
				{
					property.SetValue(owner, Activator.CreateInstance(type));
				}
				else if (typeof(NSWindow).IsAssignableFrom(type) && type.GetConstructor(new[] { typeof(IntPtr) }) != null)
				{
					property.SetValue(owner, Activator.CreateInstance(type, IntPtr.Zero));
				}
			}

			owner.AwakeFromNib();
		}
	}

	public class NSResponder : NSObject
	{
		public NSResponder()
		{
		}

		public NSResponder(IntPtr handle) : base(handle)
		{
		}
	}

	public class NSView : NSResponder
	{
		/// <summary>
		/// No nib builds a view tree here, so a view has no subviews.
		/// </summary>
		public NSView[] Subviews { get; } = new NSView[0];
	}

	public class NSControl : NSView
	{
		public virtual bool Enabled { get; set; } = true;

		public string StringValue { get; set; } = "";

		public int IntValue
		{
			get => int.TryParse(StringValue, out var value) ? value : 0;
			set => StringValue = value.ToString();
		}

		public nint Tag { get; set; }

		public event EventHandler Activated;

		public void PerformClick(NSObject sender)
		{
			Activated?.Invoke(this, EventArgs.Empty);
		}
	}

	public class NSTextField : NSControl
	{
		public NSColor TextColor { get; set; }

		/// <summary>
		/// Raised when the text changes; the host raises it on each edit, a caller here with RaiseChanged.
		/// </summary>
		public event EventHandler Changed;

		public void RaiseChanged()
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	public class NSSecureTextField : NSTextField
	{
	}

	public enum NSCellStateValue : long
	{
		Mixed = -1,
		Off = 0,
		On = 1,
	}

	public class NSButton : NSControl
	{
		public NSCellStateValue State { get; set; }

		public string Title { get; set; }
	}

	public class NSStepper : NSControl
	{
	}

	public class NSBox : NSView
	{
	}

	public class NSImage : NSObject
	{
		public string Name { get; private set; }

		public static NSImage ImageNamed(string name) => new NSImage { Name = name };
	}

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
	}

	public class NSProgressIndicator : NSView
	{
		public bool Animating { get; private set; }

		public void StartAnimation(NSObject sender)
		{
			Animating = true;
		}

		public void StopAnimation(NSObject sender)
		{
			Animating = false;
		}
	}

	public class NSTabView : NSView
	{
		public NSTabViewItem Selected { get; private set; }

		public void Select(NSTabViewItem item)
		{
			Selected = item;
		}
	}

	public class NSTabViewItem : NSObject
	{
		public NSTabView TabView { get; set; } = new NSTabView();
	}

	public class NSColor : NSObject
	{
		public string Name { get; private set; }

		public static NSColor ControlText { get; } = new NSColor { Name = "controlTextColor" };

		public static NSColor DisabledControlText { get; } = new NSColor { Name = "disabledControlTextColor" };
	}

	public class NSMenuItem : NSObject
	{
		public nint Tag { get; set; }
	}

	public class NSWindow : NSResponder
	{
		public NSWindow()
		{
		}

		public NSWindow(IntPtr handle) : base(handle)
		{
		}

		public NSWindow(NSCoder coder)
		{
		}

		public bool ReleasedWhenClosed { get; set; }

		public bool IsVisible { get; private set; }

		public event EventHandler WillClose;

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			IsVisible = true;
		}

		public void Center()
		{
		}

		public void Close()
		{
			WillClose?.Invoke(this, EventArgs.Empty);
			IsVisible = false;
		}
	}

	public class NSWindowController : NSResponder
	{
		NSWindow window;
		readonly string windowNibName;

		public NSWindowController(IntPtr handle) : base(handle)
		{
		}

		public NSWindowController(NSCoder coder)
		{
		}

		public NSWindowController(string windowNibName)
		{
			this.windowNibName = windowNibName;
		}

		/// <summary>
		/// Loads the window on first use: a window of the nib's name (a [Register] NSWindow class of the
		/// controller's assembly, else a plain NSWindow), the outlets (NibLoader), then AwakeFromNib.
		/// </summary>
		public NSWindow Window
		{
			get
			{
				if (window == null)
				{
					var type = GetType().Assembly.GetTypes().FirstOrDefault(t => typeof(NSWindow).IsAssignableFrom(t)
						&& t.GetCustomAttribute<RegisterAttribute>()?.Name == windowNibName);
					window = type == null ? new NSWindow() : (NSWindow)Activator.CreateInstance(type, IntPtr.Zero);
					NibLoader.Load(this);
				}

				return window;
			}
		}
	}

	public enum NSAlertStyle : ulong
	{
		Warning = 0,
		Informational = 1,
		Critical = 2,
	}

	/// <summary>
	/// An alert with no screen: its text goes to standard error and it answers with its first button (1000).
	/// </summary>
	public class NSAlert : NSObject
	{
		readonly List<string> buttons = new List<string>();

		public string MessageText { get; set; }

		public string InformativeText { get; set; }

		public NSAlertStyle AlertStyle { get; set; }

		public static NSAlert WithMessage(string message, string defaultButton, string alternateButton, string otherButton, string full)
		{
			var alert = new NSAlert { MessageText = message, InformativeText = full };
			foreach (var button in new[] { defaultButton, alternateButton, otherButton }.Where(b => b != null))
			{
				alert.AddButton(button);
			}
			return alert;
		}

		public NSButton AddButton(string title)
		{
			buttons.Add(title);
			return new NSButton { Title = title };
		}

		public nint RunModal()
		{
			Console.Error.WriteLine("[NSAlert] " + MessageText + (string.IsNullOrEmpty(InformativeText) ? "" : " " + InformativeText));
			return 1000;
		}

		public nint RunSheetModal(NSWindow window) => RunModal();
	}

	/// <summary>
	/// A save/open panel with no screen: nobody chooses, so it answers Cancel (0).
	/// </summary>
	public class NSSavePanel : NSObject
	{
		public static NSSavePanel SavePanel => new NSSavePanel();

		public string[] AllowedFileTypes { get; set; }

		public bool ExtensionHidden { get; set; }

		public string NameFieldStringValue { get; set; }

		public string Directory { get; set; }

		public NSUrl DirectoryUrl { get; set; }

		public NSUrl Url { get; protected set; }

		public nint RunModal() => 0;

		public void BeginSheet(NSWindow window, Action<nint> onComplete)
		{
			onComplete(RunModal());
		}

		public void Close()
		{
		}
	}

	public class NSOpenPanel : NSSavePanel
	{
		public static NSOpenPanel OpenPanel => new NSOpenPanel();

		public bool CanChooseDirectories { get; set; }

		public bool AllowsOtherFileTypes { get; set; }

		public NSUrl[] Urls { get; } = new NSUrl[0];
	}
}
