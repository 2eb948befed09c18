/*
 * Support types for mapping: PropertyMetadata records a member, whether it is a field, and its
 * type. The delegates write objects to a JsonWriter, convert imported values, and create wrappers.
 */
using System;
using System.Reflection;

namespace LitJson09
{
    internal struct PropertyMetadata
    {
        public MemberInfo Info;
        public bool IsField;
        public Type Type;
    }

    internal delegate void ExporterFunc(object obj, JsonWriter writer);

    public delegate void ExporterFunc<T>(T obj, JsonWriter writer);

    internal delegate object ImporterFunc(object input);

    public delegate TValue ImporterFunc<TJson, TValue>(TJson input);

    public delegate IJsonWrapper WrapperFactory();
}
