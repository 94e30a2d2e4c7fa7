using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace AnalyzerInterface
{
	/// <summary>
	/// Contains Enum descriptive text helper methods
	/// </summary>
	public class Enums
	{
		#region Enum Extensions
		/// <summary>
		/// Method to easily get the description from an enumeration value using the DescriptionAttribute
		/// to get the description value.  If the DescriptionAttribute is not found then just the methods
		/// ToString() will be called.
		/// </summary>
		/// <param name="en">Enum member</param>
		/// <returns></returns>
		public static string GetDescription(Enum en)
		{
			// For a flags combination or an undefined value, ToString gives no single member name,
			// so no attribute is found and the raw text is returned.
			Type type = en.GetType();

			// get the field that represents the value
			MemberInfo[] fi = type.GetMember(en.ToString());

			if (fi != null && fi.Length > 0)
			{
				// get the description attribute
				object[] attribs = fi[0].GetCustomAttributes(typeof (DescriptionAttribute), false);

				// if there then return
				if (attribs != null && attribs.Length > 0)
					// Just return the first one
					return ((DescriptionAttribute) attribs[0]).Text;
			}

			// failed so just return the string of the enum value
			return en.ToString();
		}



		/// <summary>
		/// Gets a list of descriptive strings for each generic enum member.
		/// 
		/// If T is not an enum then an ArgumentException is thrown.
		/// </summary>
		/// <typeparam name="T">Enum class type</typeparam>
		/// <returns>List of descriptive strings.</returns>
		public static List<string> GetDescriptions<T>() where T : struct
		{
			List<string> result = new List<string>();
			Type type = typeof (T);
			// Checking BaseType instead of IsEnum works because every enum derives directly from
			// System.Enum.
			if (type.BaseType != typeof (Enum))
			{
				throw new ArgumentException("T must be of type System.Enum");
			}

			// Values come back in unsigned numeric order, not declaration order; for StudyType,
			// Indicator (2) comes before NoType (-1).
			foreach (Enum value in Enum.GetValues(typeof (T)))
			{
				string s = Enums.GetDescription(value);
				result.Add(s);
			}

			return result;
		}

		/// <summary>
		/// Anything that isn't a string, including a boxed enum, falls back to defaultValue.
		/// </summary>
		public static T ParseEnum<T>(object o, T defaultValue)
			where T : struct, IConvertible
		{
			if (!typeof(T).IsEnum)
			{
				throw new ArgumentException("T must be an enumerated type");
			}
			string s = o as string;
			if (s == null || s.Length == 0)
				return defaultValue;
			foreach (T value in Enum.GetValues(typeof(T)))
			{
				// Matching is by member name, ignoring case and surrounding whitespace;
				// description text such as "Black-Scholes" never matches.
				if (value.ToString().ToLower().Equals(s.Trim().ToLower()))
					return value;
			}
			return defaultValue;
		}

		public static IEnumerable<T> EnumToList<T>()
		{
			var enumType = typeof(T);

			// Can't use generic type constraints on value types,
			// so have to do check like this
			if (enumType.BaseType != typeof(Enum))
				throw new ArgumentException("T must be of type System.Enum");

			Array enumValArray = Enum.GetValues(enumType);

			List<T> enumValList = new List<T>(enumValArray.Length);

			// Unboxing each value to int throws InvalidCastException for enums whose underlying
			// type is not int.
			foreach (int val in enumValArray)
			{
				enumValList.Add((T)Enum.Parse(enumType, val.ToString()));
			}

			return enumValList;
		}

		/// <summary>
		/// The string overload is chosen over the object overload for string arguments; the
		/// behaviour is the same.
		/// </summary>
		public static T ParseEnum<T>(string value, T defaultValue)
			where T : struct, IConvertible
		{
			if (!typeof(T).IsEnum)
			{
				throw new ArgumentException("T must be an enumerated type");
			}
			// Null or empty gives defaultValue; whitespace-only trims to empty and also ends as
			// defaultValue unless a member name is empty.
			if (string.IsNullOrEmpty(value))
				return defaultValue;
			foreach (T item in Enum.GetValues(typeof(T)))
			{
				if (item.ToString().ToLower().Equals(value.Trim().ToLower()))
					return item;
			}
			return defaultValue;
		}

		/// <summary>
		/// Serialises the value as its member name, so XML stays readable even if numeric values
		/// are renumbered.
		/// </summary>
		public class EnumWrapper<T> : IXmlSerializable
		{
			private T id;

			public T Id
			{
				get { return id; }
				set { id = value; }
			}

			public void WriteXml(XmlWriter writer)
			{
				writer.WriteString(id.ToString());
			}

			public void ReadXml(XmlReader reader)
			{
				// Enum.Parse is case-sensitive and throws on unknown text, unlike ParseEnum, which
				// falls back to a default. An empty element leaves the value as it is.
				string text = reader.ReadElementContentAsString();
				if (text.Length > 0) id = (T)Enum.Parse(typeof(T), text);
			}

			public XmlSchema GetSchema()
			{
				return null;
			}

			public override string ToString()
			{
				// If T is not an enum the cast yields null and GetDescription throws
				// NullReferenceException.
				return GetDescription(id as Enum);
			}

			public override int GetHashCode()
			{
				return id.GetHashCode();
			}
		}

		/// <summary>
		/// Implicit conversions both ways let the struct stand in for T wherever a display string
		/// is wanted, such as a list box.
		/// </summary>
		public struct Described<T>
		{
			private T _value;

			public Described(T value)
			{
				_value = value;
			}

			public override string ToString()
			{
				string output = _value.ToString();
				// GetField returns null for combined or undefined values, which makes this line
				// throw.
				object[] attributes = typeof (T).GetField(output).GetCustomAttributes(typeof (DescriptionAttribute), false);
				// Unlike GetDescription, more than one attribute falls back to the member name.
				if (attributes.Length == 1)
				{
					output = ((DescriptionAttribute) attributes[0]).Text;
				}

				return output;
			}

			public static implicit operator Described<T>(T value)
			{
				return new Described<T>(value);
			}

			public static implicit operator T(Described<T> value)
			{
				return value._value;
			}
		}

		#endregion

		#region Custom TypeConverter for Enums using Description Attribute as ToString()

		/// <summary>
		/// Basic TypeConverter designed to allow the Description Attribute for Enums to be displayed
		/// in a PropertyGrid.  To use this TypeConverter decorate your Enum with this TypeConverter as
		/// the following example demonstrates:
		/// 
		/// public enum MyEnum
		///		{
		///			[DescriptionAttribute("One")]
		///			[TypeConverter(typeof(Enums.EnumToStringUsingDescription))]
		///			One,
		///			[DescriptionAttribute("Two")]
		///			[TypeConverter(typeof(Enums.EnumToStringUsingDescription))]
		///			Two  
		///		}
		/// </summary>
		public class EnumToStringUsingDescription : TypeConverter
		{
			/// <summary>
			/// Determines whether an instance of Enum type (source type) can be converted to a string.
			/// </summary>
			/// <param name="context"></param>
			/// <param name="sourceType"></param>
			/// <returns></returns>
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				// Only the exact System.Enum type matches, not a concrete enum type such as
				// ChartTypeId.
				return sourceType.Equals(typeof (Enum));
			}

			/// <summary>
			/// Determines whether a string can be converted to an instance of Enum type (source type).
			/// </summary>
			/// <param name="context"></param>
			/// <param name="destinationType"></param>
			/// <returns></returns>
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return destinationType.Equals(typeof (string));
			}

			/// <summary>
			/// Convert a string to an instance of an Enum.
			/// NOTE: This method isn't handled in the current implementation.
			/// </summary>
			/// <param name="context"></param>
			/// <param name="culture"></param>
			/// <param name="value"></param>
			/// <returns></returns>
			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture , Object value)
			{
				return base.ConvertFrom(context, culture, value);
			}

			/// <summary>
			/// Converts an instance of an enum to a string.
			/// </summary>
			/// <param name="context"></param>
			/// <param name="culture"></param>
			/// <param name="value"></param>
			/// <param name="destinationType"></param>
			/// <returns></returns>
			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture , Object value, Type destinationType)
			{
				// Checking to see if we're being asked to convert to a string.  If not the throw an exception
				if (!destinationType.Equals(typeof (string)))
					throw new ArgumentException("Can only convert to string.", "destinationType");

				// Checking to see if we are trying to convert from an Enum.  If not than throw an exception
				if (!value.GetType().BaseType.Equals(typeof (Enum)))
					throw new ArgumentException("Can only convert an instance of enum.", "value");

				// Returns the Description Text
				String output = value.ToString();
				object[] attributes = value.GetType().GetField(output).GetCustomAttributes(typeof (DescriptionAttribute), false);
				if (attributes.Length > 0)
				{
					DescriptionAttribute attrib = (DescriptionAttribute) attributes[0];
					return attrib.Text;
				}
				return output; // in the case the Description isn't found then return the ToString();
			}
		}
		#endregion
	}


}
