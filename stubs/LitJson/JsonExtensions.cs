// Members of the product's private LitJson fork that the LitJson 0.19.0 package lacks, added as extension
// members over the package's JsonData and JsonMapper: TryGetValue (read a key of an object, converting the
// value to the wanted type), GetString, GetInt, GetDouble, GetBoolean, TryToObject (ToObject that gives default instead of throwing) and
// the IsMemberSkiped rule. The package's mapper has no hook for IsMemberSkiped, so the rule is kept for
// callers to read but the package's ToJson/ToObject do not consult it.
using System;
using System.Globalization;
using System.Reflection;

namespace LitJson
{
	public static class JsonExtensions
	{
		static Func<MemberInfo, bool> isMemberSkiped;

		/// <summary>
		/// True when json is an object holding key; value is the key's JsonData, null for a JSON null.
		/// </summary>
		public static bool TryGetValue(this JsonData json, string key, out JsonData value)
		{
			value = null;
			if (json == null || !json.IsObject || !json.ContainsKey(key))
				return false;
			value = json[key];
			return true;
		}

		/// <summary>
		/// True when json is an object holding key and its value is of type T or a number convertible to
		/// T without loss of range (int, long, float, double, ...). A JSON null gives null for a
		/// reference type T and false for a value type.
		/// </summary>
		public static bool TryGetValue<T>(this JsonData json, string key, out T value)
		{
			value = default(T);
			if (!TryGetValue(json, key, out JsonData data))
				return false;
			object o;
			if (data == null)
				return !typeof(T).IsValueType;
			else if (data.IsString)
				o = (string)data;
			else if (data.IsInt)
				o = (int)data;
			else if (data.IsLong)
				o = (long)data;
			else if (data.IsDouble)
				o = (double)data;
			else if (data.IsBoolean)
				o = (bool)data;
			else
				o = data;
			if (o is T t)
			{
				value = t;
				return true;
			}
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if ((data.IsInt || data.IsLong || data.IsDouble) && type.IsPrimitive && type != typeof(bool) && type != typeof(char))
			{
				try
				{
					value = (T)Convert.ChangeType(o, type, CultureInfo.InvariantCulture);
					return true;
				}
				catch (OverflowException)
				{
				}
			}
			return false;
		}

		/// <summary>The string held by a string JsonData.</summary>
		public static string GetString(this JsonData json)
		{
			return ((IJsonWrapper)json).GetString();
		}

		/// <summary>The int held by an int JsonData.</summary>
		public static int GetInt(this JsonData json)
		{
			return ((IJsonWrapper)json).GetInt();
		}

		/// <summary>The double held by a double JsonData.</summary>
		public static double GetDouble(this JsonData json)
		{
			return ((IJsonWrapper)json).GetDouble();
		}

		/// <summary>The bool held by a boolean JsonData.</summary>
		public static bool GetBoolean(this JsonData json)
		{
			return ((IJsonWrapper)json).GetBoolean();
		}

		extension(JsonMapper)
		{
			/// <summary>ToObject&lt;T&gt;(json), or default(T) when json does not map to T.</summary>
			public static T TryToObject<T>(string json)
			{
				try
				{
					return JsonMapper.ToObject<T>(json);
				}
				catch (Exception)
				{
					return default(T);
				}
			}

			/// <summary>Rule telling which members the mapper should leave out.</summary>
			public static Func<MemberInfo, bool> IsMemberSkiped
			{
				get => isMemberSkiped;
				set => isMemberSkiped = value;
			}
		}
	}

	/// <summary>
	/// The fork's ref form of TryGetValue: value keeps what the caller put in it (its default) unless
	/// the key is read. In its own class, as C# allows no ref and out overloads side by side in one.
	/// </summary>
	public static class JsonRefExtensions
	{
		public static bool TryGetValue<T>(this JsonData json, string key, ref T value)
		{
			if (!json.TryGetValue(key, out T read))
				return false;
			value = read;
			return true;
		}
	}
}
