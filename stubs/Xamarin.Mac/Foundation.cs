// Stand-in for Xamarin.Mac's Foundation (not served): the members JobSender and BeaconConfig call.
// NSString/NSNumber/NSDictionary hold their values for real; .plist files are read and written by plist-cil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PList = Claunia.PropertyList;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		public NSObject()
		{
		}

		public NSObject(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }

		public virtual NSObject MutableCopy()
		{
			return (NSObject)MemberwiseClone();
		}

		/// <summary>
		/// The host's main thread is the caller's thread here: the action runs at once.
		/// </summary>
		public void InvokeOnMainThread(Action action)
		{
			action();
		}

		public virtual void AwakeFromNib()
		{
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSString : NSObject
	{
		readonly string value;

		public NSString(string value)
		{
			this.value = value ?? throw new ArgumentNullException(nameof(value));
		}

		public static explicit operator NSString(string value) => value == null ? null : new NSString(value);

		public static implicit operator string(NSString value) => value?.value;

		public override string ToString() => value;

		public override bool Equals(object obj) => obj is NSString other && other.value == value;

		public override int GetHashCode() => value.GetHashCode();
	}

	public class NSNumber : NSObject
	{
		readonly object value;

		NSNumber(object value)
		{
			this.value = value;
		}

		public static NSNumber FromInt32(int value) => new NSNumber(value);

		public static NSNumber FromInt64(long value) => new NSNumber(value);

		public static NSNumber FromDouble(double value) => new NSNumber(value);

		public static NSNumber FromBoolean(bool value) => new NSNumber(value);

		internal object Value => value;

		public override string ToString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

		public override bool Equals(object obj) => obj is NSNumber other && Equals(other.value, value);

		public override int GetHashCode() => value.GetHashCode();
	}

	public class NSUrl : NSObject
	{
		public NSUrl(string path)
		{
			Path = path;
		}

		public static NSUrl FromFilename(string path) => new NSUrl(path);

		public string Path { get; }
	}

	public class NSDictionary : NSObject
	{
		internal Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

		public NSDictionary()
		{
		}

		public static NSDictionary FromObjectAndKey(NSObject obj, NSObject key)
		{
			var dictionary = new NSDictionary();
			dictionary.items[key] = obj;
			return dictionary;
		}

		/// <summary>
		/// Reads a property list file (XML, binary or ASCII) through plist-cil. A missing or unreadable file, or
		/// one whose root is no dictionary, gives null.
		/// </summary>
		public static NSDictionary FromFile(string path)
		{
			try
			{
				if (!File.Exists(path))
				{
					return null;
				}

				return PListConvert.From(PList.PropertyListParser.Parse(path)) as NSDictionary;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public NSObject ObjectForKey(NSObject key)
		{
			return key != null && items.TryGetValue(key, out var value) ? value : null;
		}

		public NSObject this[NSObject key] => ObjectForKey(key);

		public NSObject this[string key] => ObjectForKey(new NSString(key));

		/// <summary>
		/// Writes the dictionary as an XML property list; atomically means through a temporary file that then
		/// takes the file's place.
		/// </summary>
		public bool WriteToFile(string path, bool useAuxiliaryFile)
		{
			try
			{
				var target = useAuxiliaryFile ? path + ".tmp" : path;
				PList.PropertyListParser.SaveAsXml(PListConvert.To(this), new FileInfo(target));
				if (useAuxiliaryFile)
				{
					if (File.Exists(path))
					{
						File.Delete(path);
					}
					File.Move(target, path);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public override NSObject MutableCopy()
		{
			var copy = new NSMutableDictionary();
			foreach (var pair in items)
			{
				copy.items[pair.Key] = pair.Value;
			}
			return copy;
		}
	}

	public class NSMutableDictionary : NSDictionary
	{
		/// <summary>
		/// Sets the value of the key, replacing any value it had.
		/// </summary>
		public void Add(NSObject key, NSObject value)
		{
			items[key] = value;
		}
	}

	/// <summary>
	/// Values of plist-cil's object model to and from Foundation's.
	/// </summary>
	static class PListConvert
	{
		/// <summary>
		/// A value of a type no caller reads (array, date, data…) is kept as it is, so a rewrite keeps it.
		/// </summary>
		sealed class Opaque : NSObject
		{
			public PList.NSObject Value;
		}

		public static NSObject From(PList.NSObject value)
		{
			switch (value)
			{
				case PList.NSString s:
					return new NSString(s.Content);
				case PList.NSNumber n:
					return n.isBoolean() ? NSNumber.FromBoolean(n.ToBool()) : n.isInteger() ? NSNumber.FromInt64(n.ToLong()) : NSNumber.FromDouble(n.ToDouble());
				case PList.NSDictionary d:
					var dictionary = new NSDictionary();
					foreach (var pair in d)
					{
						dictionary.items[new NSString(pair.Key)] = From(pair.Value);
					}
					return dictionary;
				default:
					return new Opaque { Value = value };
			}
		}

		public static PList.NSObject To(NSObject value)
		{
			switch (value)
			{
				case NSString s:
					return new PList.NSString(s);
				case NSNumber n:
					return PList.NSObject.Wrap(n.Value);
				case NSDictionary d:
					var dictionary = new PList.NSDictionary();
					foreach (var pair in d.items)
					{
						dictionary.Add(pair.Key.ToString(), To(pair.Value));
					}
					return dictionary;
				case Opaque o:
					return o.Value;
				default:
					throw new NotSupportedException("No property list form for " + value?.GetType().Name);
			}
		}
	}

	public class NSNotification : NSObject
	{
	}

	[Flags]
	public enum NSNotificationFlags : ulong
	{
		DeliverImmediately = 1,
		PostToAllSessions = 2,
	}

	public class NSNotificationCenter : NSObject
	{
	}

	/// <summary>
	/// The host's distributed notification centre: there is no other process to tell here, so a posted
	/// notification is only raised in this process (Posted).
	/// </summary>
	public class NSDistributedNotificationCenter : NSNotificationCenter
	{
		public static NSNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter();

		public event EventHandler<NSDistributedNotificationEventArgs> Posted;

		public void PostNotificationName(string name, string anObject, NSDictionary userInfo, NSNotificationFlags options)
		{
			Posted?.Invoke(this, new NSDistributedNotificationEventArgs(name, userInfo));
		}
	}

	public class NSDistributedNotificationEventArgs : EventArgs
	{
		public NSDistributedNotificationEventArgs(string name, NSDictionary userInfo)
		{
			Name = name;
			UserInfo = userInfo;
		}

		public string Name { get; }
		public NSDictionary UserInfo { get; }
	}

	/// <summary>
	/// The application bundle: the folder of the running program; Info.plist beside it or in ../ is read when
	/// there.
	/// </summary>
	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();

		NSDictionary infoDictionary;

		public string ExecutablePath => System.Reflection.Assembly.GetEntryAssembly()?.Location;

		public string BundlePath => Path.GetDirectoryName(ExecutablePath ?? AppDomain.CurrentDomain.BaseDirectory);

		public NSDictionary InfoDictionary => infoDictionary ??= NSDictionary.FromFile(Path.Combine(BundlePath, "Info.plist"))
			?? NSDictionary.FromFile(Path.Combine(BundlePath, "..", "Info.plist")) ?? new NSDictionary();

		public string PathForResource(string name, string type)
		{
			var path = Path.Combine(BundlePath, name + "." + type);
			return File.Exists(path) ? path : null;
		}

		/// <summary>
		/// No nib files here: the owner's outlets get fresh controls (AppKit.NibLoader), then AwakeFromNib.
		/// </summary>
		public static bool LoadNib(string nibName, NSObject owner)
		{
			AppKit.NibLoader.Load(owner);
			return true;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector)
		{
			Selector = selector;
		}

		public string Selector { get; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OutletAttribute : ExportAttribute
	{
		public OutletAttribute() : base(null)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ActionAttribute : ExportAttribute
	{
		public ActionAttribute(string selector) : base(selector)
		{
		}
	}
}
