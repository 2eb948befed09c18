// New in the build: written from its callers (ralveto.db.LevelGridData).
using System;

namespace ralveto.db
{
    /// <summary>
    /// Marks a table property that is stored as a byte column: Type's static methods named Serialize
    /// (owner -> byte[]) and Deserialize (owner, byte[]) convert it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializedToBytesAttribute : Attribute
    {
        public Type Type { get; }
        public string Serialize { get; }
        public string Deserialize { get; }

        public SerializedToBytesAttribute(Type type, string serialize, string deserialize)
        {
            Type = type;
            Serialize = serialize;
            Deserialize = deserialize;
        }
    }
}
