namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Markup;

	using Attributes;

	// This class should be used as attribute binding for a control ItemsSource property.
	// Structure -> { ComboBox ItemsSource="{Binding Source={local:Enumeration {x:Type local:Status}}}" />
	// When you use it like {Binding Source={local:Enumeration {x:Type local:Status}}}, you basically invoked the ProvideValue method, and set 'Source' property of Binding component
	// with its return value with the new instance of EnumerationMember[]
	public class EnumerationExtension : MarkupExtension {
		private Type _enumType;

		public EnumerationExtension(Type enumType) {
			if(enumType == null) {
				throw new ArgumentNullException("enumType");
			}

			EnumType = enumType;
		}

		public class EnumerationMember {
			public string Description { get; set; }
			public object Value { get; set; }
		}

		public Type EnumType {
			get { return _enumType; }
			private set {
				if(_enumType == value) {
					return;
				}

				// A nullable enum passes the check through its underlying type, but the type is
				// stored exactly as given.
				var enumType = Nullable.GetUnderlyingType(value) ?? value;

				if(!enumType.IsEnum) {
					throw new ArgumentException("Type must be an Enum.");
				}

				_enumType = value;
			}
		}

		/// <summary>
		/// Builds one member per enum value, in the order Enum.GetValues returns them, and gives a
		/// new array on each call.
		/// </summary>
		public override object ProvideValue(IServiceProvider serviceProvider) {
			return Enum.GetValues(Nullable.GetUnderlyingType(EnumType) ?? EnumType).Cast<object>().Select(enumValue => new EnumerationMember {
				Value = enumValue,
				Description = GetDescription(enumValue)
			})
			.ToArray();
		}

		/// <summary>
		/// Falls back to the value's own name when its field has no LocalizedDescriptionAttribute.
		/// </summary>
		private string GetDescription(object enumValue) {
			FieldInfo structuredField = enumValue.GetType().GetField(enumValue.ToString());
			object attr = structuredField.GetCustomAttributes(typeof(LocalizedDescriptionAttribute), false).FirstOrDefault();

			if(!(attr is LocalizedDescriptionAttribute descAttr)) {
				return enumValue.ToString();
			}

			return descAttr.Description;
		}
	}
}
