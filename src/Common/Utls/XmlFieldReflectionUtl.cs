using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace MovieMaker.Common.Utls
{
    public static class XmlFieldReflectionUtl
    {
        /// <summary>
        /// Sets each public property named by a key (case-insensitive) from its text.
        /// </summary>
        public static void SetXmlAttributes(object target, Dictionary<string, string> attributes)
        {
            foreach (var attribute in attributes)
            {
                var property = target.GetType().GetProperty(attribute.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
                }
            }
        }
    }
}
