/*
 * Saves and restores the fields of a settings object to and from Unity PlayerPrefs, with one
 * PlayerPrefs entry per member. Save and Load walk the members that TypeHelper returns for the
 * static type T, skip those whose Serializable check fails, and map each member to a key. SetPref
 * and GetPref convert between supported values and PlayerPrefs int or string storage. Floats are
 * stored as their raw bit pattern in an int. Evented property members are unwrapped to their
 * single generic argument, and their Value is read or written instead of the field itself.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using UnityEngine;
using aux;

namespace settings
{
    public static class SettingsSerializer
    {
        #region Saving

        /// <summary>
        /// Handles float, int, string, bool, enum, and evented properties over those types; any
        /// other type is ignored without a warning. Bools are written as 1 or 0.
        /// </summary>
        static void SetPref(string key, Type type, object value)
        {
            // if property type is int, float, string, bool, enum
            if (type == typeof(System.Single))
                SaveFloatAsInt(key, (System.Single)value);
            else if (type == typeof(System.Int32))
                PlayerPrefs.SetInt(key, (System.Int32)value);
            else if (type == typeof(System.String))
                PlayerPrefs.SetString(key, value as String);
            else if (type == typeof(System.Boolean))
                PlayerPrefs.SetInt(key, (System.Boolean)value ? 1 : 0);
            else if (type.IsEnum)
                PlayerPrefs.SetInt(key, (Int32)value);
            else if (type.IsEventedProperty())
            {
                // Errors while unwrapping an evented property are logged and not rethrown, so Save
                // moves on to the next member.
                try
                {
                    var genericArgs = type.GetGenericArguments();
                    Type genericType = genericArgs[0];
                   
                    if (genericType == typeof(System.Single))
                        SaveFloatAsInt(key, ((IEventedProperty<float>)(value)).Value);
                    else if (genericType == typeof(System.Int32))
                        PlayerPrefs.SetInt(key, ((IEventedProperty<int>)(value)).Value);
                    else if (genericType == typeof(System.String))
                        PlayerPrefs.SetString(key, ((IEventedProperty<string>)(value)).Value);
                    else if (genericType == typeof(System.Boolean))
                        PlayerPrefs.SetInt(key, ((IEventedProperty<bool>)(value)).Value ? 1 : 0);
                    else if (genericType.IsEnum)
                    {
                        // Enum arguments cannot be cast to a single IEventedProperty<T>, so the
                        // Value property, typed as the enum, is read by reflection and then
                        // unboxed as an int.
                        var runtimeEventedPropertyValue = type.GetProperty("Value", genericType).GetValue(value);
                        PlayerPrefs.SetInt(key, (System.Int32)runtimeEventedPropertyValue);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Walks members of typeof(T), not of the runtime type of instance, so fields that exist
        /// only on a subclass are not saved when T is the base type.
        /// </summary>
        public static void Save<T>(T instance)
        {
            try
            {
                foreach(var member in TypeHelper.GetFields(typeof(T)))
                {
                    // The try is per member, so one failing member is logged without stopping the
                    // rest; the outer catch covers a failure in GetFields itself.
                    try
                    {
                        if (member.Serializable() == false)
                            continue;

                        var key = member.GetPlayerPrefKey();
                        var value = member.GetFieldValue(instance);
                        var fieldType = member.GetFieldType();

                        SetPref(key, fieldType, value);
                    }
                    catch(Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        #endregion




        #region Loading

        /// <summary>
        /// Returns null when the key is missing or the type is unsupported, and Load then leaves
        /// that member unchanged.
        /// </summary>
        static object GetPref(string key, Type type)
        {
            if(PlayerPrefs.HasKey(key) == false)
                return null;
                    

            if (type == typeof(System.Single))
                return GetIntAsFloat(key);
            else if (type == typeof(System.Int32))
                return (System.Int32)PlayerPrefs.GetInt(key);
            else if (type == typeof(System.String))
                return PlayerPrefs.GetString(key);
            else if (type == typeof(System.Boolean))
                return PlayerPrefs.GetInt(key) == 1;
            else if (type.IsEnum)
                return PlayerPrefs.GetInt(key);
            else if (type.IsEventedProperty())
            {
                // Recurses on the single generic argument, so an evented property of float reads
                // as a float.
                var genericArgs = type.GetGenericArguments();
                if (genericArgs == null || genericArgs.Length != 1)
                    return null;

                return GetPref(key, genericArgs[0]);
            }

            return null;
        }






        /// <summary>
        /// Stores the IEEE bit pattern instead of a rounded value, so the float round-trips
        /// exactly; for example, 1.0f is stored as 1065353216 (0x3F800000).
        /// </summary>
        static void SaveFloatAsInt(string key, float floatValue)
        {
            var asBytes = BitConverter.GetBytes(floatValue);
            var bitsAsInt = BitConverter.ToInt32(asBytes, 0);
            PlayerPrefs.SetInt(key, bitsAsInt);
        }

        /// <summary>
        /// Inverse of SaveFloatAsInt. Both directions use the same machine byte order, so the bits
        /// come back unchanged.
        /// </summary>
        static float GetIntAsFloat(string key)
        {
            var bitsAsInt = PlayerPrefs.GetInt(key); 
            var asBytes = BitConverter.GetBytes(bitsAsInt);
            var floatValue = BitConverter.ToSingle(asBytes, 0);

            return floatValue;
        }

        

        /// <summary>
        /// Returns false only when the member walk as a whole throws; failures on single members
        /// are logged and still give true.
        /// </summary>
        public static bool Load<T>(T instance)
        {
            try
            {
                foreach (var member in TypeHelper.GetFields(typeof(T)))
                {
                    try
                    {
                        if (member.Serializable() == false)
                            continue;

                        var key = member.GetPlayerPrefKey();
                        var fieldType = member.GetFieldType();
                        var prefValue = GetPref(key, fieldType);
                        if (prefValue == null)
                            continue;

                        var beforeMember = member;
                        if (fieldType.IsEventedProperty())
                        {
                            // For an evented property, the existing property object held in the
                            // field is kept, and its public Value property is set to the stored
                            // value. The field must therefore already hold a non-null object.
                            var runtimeEventedPropertyField = fieldType.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty);
                            var runtimeEventedPropertyValue = TypeHelper.GetFieldValue(member, instance);
                            beforeMember = runtimeEventedPropertyField;
                            TypeHelper.SetFieldValue(beforeMember, runtimeEventedPropertyValue, prefValue);
                        }
                        else
                            TypeHelper.SetFieldValue(beforeMember, instance, prefValue);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                // Logs the loaded object's ToString after all members are applied.
                Debug.Log(instance.ToString());
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }

            return true;
        }
        #endregion

    }
}
