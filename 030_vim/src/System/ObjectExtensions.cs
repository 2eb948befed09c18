/*
 * Sets each property that carries a DefaultValueAttribute to that attribute's value. It finds them
 * through TypeDescriptor, so custom type descriptors are honored.
 */
using System;
using System.ComponentModel;

namespace System
{
    public static class ObjectExtensions
    {
        public static void InitializePropertyDefaultValues(this Object obj)
        {
            var properties = TypeDescriptor.GetProperties(obj);
            foreach (PropertyDescriptor property in properties)
            {
                // Properties without the attribute are left unchanged.
                DefaultValueAttribute attribute = (DefaultValueAttribute)property.Attributes[typeof(DefaultValueAttribute)];
                if (attribute != null)
                {
                    property.SetValue(obj, attribute.Value);
                }
            }
        }
    }
}
