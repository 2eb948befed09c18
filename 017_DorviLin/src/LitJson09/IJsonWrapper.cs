/*
 * Contract for a JSON value container that works as a list, an ordered dictionary and a scalar at
 * once. The Is properties and GetJsonType report which kind it holds. The typed getters and
 * setters read or replace the scalar, SetJsonType changes the kind, and ToJson writes the value to
 * a string or to a given writer.
 */
using System.Collections;
using System.Collections.Specialized;

namespace LitJson09
{
    public interface IJsonWrapper : IList, ICollection, 
                                    IEnumerable, IOrderedDictionary, 
                                    IDictionary
    {
        bool IsArray { get; }
        bool IsBoolean { get; }
        bool IsDouble { get; }
        bool IsInt { get; }
        bool IsLong { get; }
        bool IsObject { get; }
        bool IsString { get; }

        bool   GetBoolean ();
        double GetDouble  ();
        int    GetInt     ();
        JsonType GetJsonType ();
        long   GetLong    ();
        string GetString  ();


        void SetBoolean (bool val);
        void SetDouble  (double val);
        void SetInt     (int val);
        void SetJsonType (JsonType type);
        void SetLong    (long val);
        void SetString  (string val);

        string ToJson ();
        void   ToJson (JsonWriter writer);
    }
}
