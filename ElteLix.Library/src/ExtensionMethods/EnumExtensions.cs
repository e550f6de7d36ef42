/*
 * Helpers for enum values: a flag test that works on any enum by unboxing to its underlying
 * integral type, a count of defined members whose bits are all set, the Description text of a
 * value or flag combination, and the list of an enum's defined values. CountSet depends on IsSet
 * and GetEnumerator, and ToDescriptionString is an extension wrapper over GetDescription.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ElteLix.Library.ExtensionMethods
{
	public static class EnumExtensions
	{
		public static bool IsSet<T>(this T value, T flags) where T : struct
		{
			var enumType = typeof(T);
			//Check that T is an enum
			if (!enumType.IsEnum)
			{
				throw new ArgumentException("the type parameter T must be an Enum type");
			}

			//Get the enum's underlying type to calculate the operation
			var underlyingType = Enum.GetUnderlyingType(enumType);
			// The bitwise operators can't be applied to a generic T, so each branch picks the
			// primitive that matches the underlying type. A value matches when all bits of flags
			// are present: 3 & 2 == 2 is true, 1 & 2 == 2 is false, and flags of 0 always match.
			if (underlyingType.Equals(typeof(int)))
			{
				return CheckFlagsSet<int>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(sbyte)))
			{
				return CheckFlagsSet<sbyte>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(byte)))
			{
				return CheckFlagsSet<byte>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(short)))
			{
				return CheckFlagsSet<short>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(ushort)))
			{
				return CheckFlagsSet<ushort>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(uint)))
			{
				return CheckFlagsSet<uint>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(long)))
			{
				return CheckFlagsSet<long>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(ulong)))
			{
				return CheckFlagsSet<ulong>(value, flags, (a, b) => (a & b) == b);
			}
			else if (underlyingType.Equals(typeof(char)))
			{
				return CheckFlagsSet<char>(value, flags, (a, b) => (a & b) == b);
			}

			throw new ArgumentException("Unknown enum underlying type " + underlyingType.Name + ".");
		}

		private static bool CheckFlagsSet<T>(object value, object flags, Func<T, T, bool> operation)
		{
			// A boxed enum can be unboxed to its exact underlying type, so T must match that type
			// or the cast throws InvalidCastException.
			return operation.Invoke((T)value, (T)flags);
		}

		public static int CountSet<T>(this T value) where T : struct
		{
			int count = 0;
			// Every defined member counts, including a zero member and composite members: with
			// None=0, A=1, B=2, AB=3 and value 3, the result is 4.
			foreach (T item in GetEnumerator<T>())
			{

				if (value.IsSet(item))
				{
					count++;
				}
			}

			return count;
		}

		public static string GetDescription(Enum value)
		{
			//Handle multiple flags
			var values = value.ToString().Split(',');
			// A flag combination formats as names joined by commas, such as "A, B". Each part is
			// trimmed and looked up as a field, and a part with no matching field or no
			// DescriptionAttribute keeps its name or numeric text.
			var descriptions = new string[values.Length];

			for (int i = 0; i < values.Length; i++)
			{
				var field = value.GetType().GetField(values[i].Trim());
				var attribs = field == null ? new System.ComponentModel.DescriptionAttribute[0] : (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
				descriptions[i] = attribs.Length > 0 ? attribs[0].Description : values[i].Trim();
			}
			return string.Join(", ", descriptions);
		}

		public static string ToDescriptionString(this Enum value)
		{
			return GetDescription(value);
		}

		public static System.Collections.Generic.IEnumerable<T> GetEnumerator<T>() where T : struct
		{
			if (!(typeof(T).IsSubclassOf(typeof(Enum))))
			{
				throw new ArgumentException("the type parameter T must be an Enum type");
			}

			foreach (var item in Enum.GetValues(typeof(T)))
			{
				yield return (T)Enum.ToObject(typeof(T), item);
			}
		}
	}
}
