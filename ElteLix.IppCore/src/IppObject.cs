/*
 * Base class for IPP objects whose properties are stored as IppAttributes keyed by dash-separated
 * names. Property accessors call GetValue and SetValue with their own member name. SetValue
 * converts that name, takes the value tag from the property's IppAttributeAttribute annotation,
 * stores or removes the attribute, and raises PropertyChanged. Subclasses supply the annotation
 * map through ReflectedIppAttributes, which GetReflectedIppAttributes can build by reflection.
 * GetAttributes and GetExplictlyRequestedAttributeNames together answer an attribute request, and
 * GetAttributes checks that every attribute required at a given IPP level is populated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ElteLix.IppCore
{
	public abstract class IppObject : INotifyPropertyChanged
	{
		/// <summary>
		/// Starts with an empty handler, so FirePropertyChanged can invoke the event without a null
		/// check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((a, b) => { });
		/// <summary>
		/// A missing key means the property is unset, while a NoValue attribute means it was set to
		/// an explicitly empty Nullable or array.
		/// </summary>
		protected readonly ConcurrentDictionary<string, IppAttribute> Attributes = new ConcurrentDictionary<string, IppAttribute>();
		public readonly DateTime CreatedTimeUtc = DateTime.UtcNow;

		protected IppObject()
		{
		}
		/// <summary>
		/// Static, so all instances share one start time; GetSecondsElapsed measures from it.
		/// </summary>
		public static readonly DateTime UpTimeUtc = DateTime.UtcNow;

		/// <summary>
		/// Names added when a request asks for the printer-description group keyword.
		/// </summary>
		private static readonly string[] RequiredPrinterDescriptionAttributes = {
			"charset-configured",
			"charset-supported",
			"color-supported",
			"compression-supported",
			"copies-default",
			"copies-supported",
			"document-format-default",
			"document-format-supported",

			"generated-natural-language-supported",
			"identify-actions-default",
			"identify-actions-supported",
			"ipp-features-supported",
			"ipp-versions-supported",
			"job-creation-attributes-supported",
			"job-ids-supported",
			"media-bottom-margin-supported",

			"media-col-database",
			"media-col-default",
			"media-col-ready",
			"media-col-supported",

			"media-default",
			"media-left-margin-supported",
			"media-ready",
			"media-right-margin-supported",
			"media-size-supported",
			"media-source-supported",
			"media-supported",
			"media-top-margin-supported",
			"media-type-supported",
			"multiple-document-jobs-supported",
			"multiple-operation-time-out",
			"multiple-operation-time-out-action",
			"natural-language-configured",

			"output-mode-supported",
			"output-mode-default",
			"operations-supported",
			"orientation-requested-default",
			"orientation-requested-supported",
			"output-bin-default",
			"output-bin-supported",
			"overrides-supported",

			"pages-per-minute",
			"pages-per-minute-color",

			"preferred-attributes-supported",
		   "print-color-mode-default",
			"print-color-mode-supported",
			"print-content-optimize-default",
			"print-content-optimize-supported",
			"print-rendering-intent-default",
			"print-rendering-intent-supported",
			"print-quality-default",
			"print-quality-supported",

			"printer-config-change-date-time",
			"printer-config-change-time",
			"printer-device-id",
			"printer-geo-location",
			"printer-get-attributes-supported",
			"printer-icons",
			"printer-info",
			"printer-is-accepting-jobs",
			"printer-location",
			"printer-make-and-model",
			"printer-more-info",
			"printer-name",
			"printer-organization",
			"printer-organizational-unit",
			"printer-resolution-default",
			"printer-resolution-supported",
			"printer-state",
			"printer-state-change-date-time",
			"printer-state-change-time",
			"printer-state-message",
			"printer-state-reasons",
			"printer-supply",
			"printer-up-time",
			"printer-uri-supported",
			"printer-uuid",

			"pwg-raster-document-resolution-supported",
			"pwg-raster-document-sheet-back",
			"pwg-raster-document-type-supported",
			"queued-job-count",
			
			"sides-default",
			"sides-supported",

			"uri-security-supported",
			"uri-authentication-supported",
			"which-jobs-supported"
		};

		/// <summary>
		/// Names added for the job-description group keyword.
		/// </summary>
		private static readonly string[] RequiredJobDescriptionAttributes = {
			"job-uri",
			"job-id",
			"job-printer-uri",
			"job-name",
			"job-originating-user-name",
			"job-state",
			"job-state-reasons",
			"time-at-creation",
			"time-at-processing",
			"time-at-completed",
			"job-printer-up-time", 
			"attributes-charset",
			"attributes-natural-language"
		};

		/// <summary>
		/// Names added for the job-template group keyword.
		/// </summary>
		private static readonly string[] TypicalJobTemplateAttributes = {
			"copies-supported",
			"copies-default",
			"sides-supported",
			"sides-default",
			"orientation-requested-supported",
			"orientation-requested-default",
			"media-supported",
			"media-default"
		};

		/// <summary>
		/// Returns one attribute per name. When includeRequiredAttributes is set, the list starts
		/// with the annotated and conditionally required names for ippLevel. The additional names
		/// follow, with duplicates skipped. A name that is not stored yields an Unsupported
		/// attribute, so an object answers any requested name.
		/// </summary>
		internal IEnumerable<IppAttribute> GetAttributes(bool includeRequiredAttributes, RequiredByIpp ippLevel, params string[] additionalProperties)
		{
			// Depends on RequiredByIpp values being ordered. NotRequired is excluded explicitly,
			// and any level at or below the target counts as required.
			Func<RequiredByIpp, RequiredByIpp, bool> isRequired =
				(marked, target) => marked != RequiredByIpp.NotRequired && marked <= target;

			var attrs = new List<IppAttribute>();
			var names = new List<string>();

			if (includeRequiredAttributes)
			{
				names.AddRange(ReflectedIppAttributes
					.Where(x => isRequired(x.Value.RequiredBy, ippLevel))
					.Select(x => x.Key));

				foreach (var p in conditionallyRequiredAttributeNames.Where(x => isRequired(x.Value, ippLevel)))
				{
					if (!names.Contains(p.Key)) names.Add(p.Key);
				}

				// The check runs before the additional names are merged, so only required names
				// can make it throw. The message lists every missing name.
				if (names.Any(x => !Attributes.ContainsKey(x)))
				{
					var missing = string.Join(",", names.Except(Attributes.Keys));
					throw new InvalidOperationException("Required attributes not populated: " + missing);
				}
			}

			// A null params array is treated as empty.
			foreach (var p in additionalProperties ?? new string[0])
			{
				if (!names.Contains(p)) names.Add(p);
			}

			foreach (var name in names)
			{
				IppAttribute attr;
				if (!Attributes.TryGetValue(name, out attr)) attr = new IppAttribute(IppAttributeTag.Unsupported, name);
				// A null entry stored under the name is reported as NoValue.
				attr = attr ?? new IppAttribute(IppAttributeTag.NoValue, name);
				attrs.Add(attr);
			}
			return attrs;
		}

		public virtual void Update()
		{
		}

		protected int GetSecondsElapsed()
		{
			// The result is clamped to at least 1; for example, 0.4 seconds after UpTimeUtc the
			// cast gives 0 and the method returns 1.
			return Math.Max(1, (int)(DateTime.UtcNow - UpTimeUtc).TotalSeconds);
		}

		protected void FirePropertyChanged(string propertyName)
		{
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		protected IppAttributeAttribute GetAnnotation(string propertyName)
		{
			IppAttributeAttribute annotation;
			// Uses the same name conversion that GetReflectedIppAttributes uses for its keys. The
			// result is null for a property without an annotation.
			ReflectedIppAttributes.TryGetValue(IppFormatter.CamelCaseToDashSeparated(propertyName), out annotation);
			return annotation;
		}

		/// <summary>
		/// Form used by the printer properties: the property name comes from the caller. The unused
		/// last parameter keeps SetValue(name, stringValue) bound to the (name, value) form below.
		/// </summary>
		protected void SetValue<T>(T value, [CallerMemberName] string propertyName = null, bool callerNamed = true)
		{
			SetValue(propertyName, value);
		}

		/// <summary>
		/// A null Nullable or array stores an explicit NoValue attribute. A null of any other type
		/// removes the entry, so GetValue then returns default(T). A non-null value needs an
		/// annotation, because the annotation's Type supplies the tag. PropertyChanged fires in
		/// every case.
		/// </summary>
		protected void SetValue<T>(string propertyName, T value)
		{
			var annotation = GetAnnotation(propertyName);
			var attrName = IppFormatter.CamelCaseToDashSeparated(propertyName);
			if (value == null)
			{
				var type = typeof(T);

				// && binds tighter than ||, so this reads as either a Nullable type or any array.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) || type.IsArray)
				{
					var attr = new IppAttribute(IppAttributeTag.NoValue, attrName);
					Attributes[attrName] = attr;
				}
				else
				{
					IppAttribute old;
					Attributes.TryRemove(attrName, out old);
				}
			}
			else
			{
				var attr = new IppAttribute(annotation.Type, attrName, value);
				Attributes[attrName] = attr;
			}

			FirePropertyChanged(propertyName);
		}

		/// <summary>
		/// An unset attribute gives default(T). Conversion failures are written to the console and
		/// then rethrown unchanged.
		/// </summary>
		protected T GetValue<T>([CallerMemberName] string propertyName = null)
		{
			try
			{
				string attrName = IppFormatter.CamelCaseToDashSeparated(propertyName);
				IppAttribute attr;
				Attributes.TryGetValue(attrName, out attr);
				return attr == null ? default(T) : attr.GetValue<T>();

			} catch (Exception e)
			{
				Console.WriteLine("Investigate here! " + e);
				throw;
			}
		}

		/// <summary>
		/// Expands group keywords in the request's requested-attributes into names. none returns an
		/// empty array with the flag false and overrides every other keyword. The flag becomes true
		/// when all is given or no concrete name remains. For example, with no requested-attributes
		/// at all the method returns an empty array with the flag set. printer-defaults is ignored,
		/// and names repeated across groups are later dropped by GetAttributes.
		/// </summary>
		protected static string[] GetExplictlyRequestedAttributeNames(IppMessage request, out bool includeRequiredAttributes)
		{
			includeRequiredAttributes = false;
			bool requestedAll = false;
			bool requestedNone = false;
			bool requestedPrinterDescription = false;
			bool requestedTemplate = false;
			bool requestedJob = false;

			var requestedNames = new List<string>();

			var reqAttrs = request.OperationAttributes.FirstOrDefault(x => x.Name == "requested-attributes");

			foreach (var n in reqAttrs?.GetValue<string[]>() ?? new string[0])
			{
				switch (n)
				{
					case "printer-defaults":
						continue; 

					case "all":
						requestedAll = true;
						continue;

					case "none":
						requestedNone = true;
						continue;

					case "printer-description":
						requestedPrinterDescription = true;
						continue;

					case "job-template":
						requestedTemplate = true;
						continue;

					case "job-description":
						requestedJob = true;
						continue;

					default:
						requestedNames.Add(n);
						break;
				}
			}

			if (requestedNone)
				return new string[0];

			if (requestedPrinterDescription)
				requestedNames.AddRange(RequiredPrinterDescriptionAttributes);

			if (requestedTemplate) requestedNames.AddRange(TypicalJobTemplateAttributes);

			if (requestedJob)
				requestedNames.AddRange(RequiredJobDescriptionAttributes);

			includeRequiredAttributes = requestedAll || requestedNames.Count == 0;

			return requestedNames.ToArray();
		}

		/// <summary>
		/// Maps extra names to the IPP level at which they become required. Entries are added
		/// outside this class, and GetAttributes treats them like annotated required properties.
		/// </summary>
		protected readonly Dictionary<string, RequiredByIpp> conditionallyRequiredAttributeNames = new Dictionary<string, RequiredByIpp>();

		/// <summary>
		/// Keyed by dash-separated attribute name. It decides which attributes are required and
		/// which tag SetValue uses.
		/// </summary>
		protected abstract Dictionary<string, IppAttributeAttribute> ReflectedIppAttributes
		{
			get;
		}

		protected Dictionary<string, IppAttributeAttribute> GetReflectedIppAttributes()
		{
			var reflected = new Dictionary<string, IppAttributeAttribute>();
			// Only public properties are scanned, inherited ones included. Add throws if two
			// properties convert to the same name.
			foreach (var p in this.GetType().GetProperties())
			{
				var annotation = (IppAttributeAttribute)p.GetCustomAttributes(typeof(IppAttributeAttribute), true).FirstOrDefault();
				if (annotation != null)
				{
					reflected.Add(IppFormatter.CamelCaseToDashSeparated(p.Name), annotation);
				}
			}
			return reflected;
		}
	}
}
