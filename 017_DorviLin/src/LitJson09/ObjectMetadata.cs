/*
 * Caches reflection facts about a type for JSON mapping: its element type, whether it acts as a
 * dictionary, and its property metadata by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace LitJson09
{
    internal struct ObjectMetadata
    {
        private Type element_type;
        private bool is_dictionary;
        private IDictionary<string, PropertyMetadata> properties;

        public Type ElementType
        {
            get
            {
                // An unset element type reads as JsonData, so a default-constructed struct reports
                // JsonData.
                if (element_type == null)
                    return typeof(JsonData);

                return element_type;
            }

            set { element_type = value; }
        }

        public bool IsDictionary
        {
            get { return is_dictionary; }
            set { is_dictionary = value;}
        }

        public IDictionary<string, PropertyMetadata> Properties
        {
            get
            {
                return properties;
            }

            set { properties = value; }
        }
    }
}
