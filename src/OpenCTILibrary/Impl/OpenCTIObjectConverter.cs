/*
 * Converts the CRM entity types to and from the dictionaries that JavaScriptSerializer works with,
 * by reflection over public instance properties. Serialize writes every readable, non-indexed
 * property under its exact name. Deserialize creates the type with its parameterless constructor
 * and fills the writable properties whose names match, converting each value according to the
 * property's type. A serializer uses it only after the converter is registered, as
 * Server.Serializer does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Web.Script.Serialization;
using OpenCTILibrary.Domain.Entities;

namespace OpenCTILibrary.Impl
{
    /// <summary>
    /// The JSON form the web service speaks: an object's public properties by name, dates as
    /// sortable "s" strings (yyyy-MM-ddTHH:mm:ss), an unset date as null.
    /// </summary>
    public class OpenCTIObjectConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                // Only these types go through the converter. Lists of them are walked by the
                // serializer itself, which then calls back here for each element.
                return new Type[] { typeof(OpenCTIObject), typeof(OpenCTIObject_Head), typeof(OpenCTIObject_Action), typeof(OpenCTIObject_Call),
                    typeof(OpenCTIObject_Number), typeof(OpenCTISetting), typeof(OpenCTICommand) };
            }
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            Dictionary<string, object> retval = new Dictionary<string, object>();
            foreach (PropertyInfo p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers take parameters, and GetValue with a null index array would throw on
                // them, so they are skipped.
                if (p.GetIndexParameters().Length > 0) continue;
                object value = p.GetValue(obj, null);
                // A DateTime? that has a value boxes as a plain DateTime, so it is formatted too.
                // A null one stays null. The "s" form drops Kind and offset.
                if (value is DateTime)
                    value = ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
                // Nested objects and lists are returned as they are, and the serializer serializes
                // them in turn.
                retval[p.Name] = value;
            }
            return retval;
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // The type needs a public parameterless constructor, otherwise Activator throws.
            object retval = Activator.CreateInstance(type);
            foreach (KeyValuePair<string, object> kv in dictionary)
            {
                // Names match case-insensitively, so a key "key" fills the property Key.
                PropertyInfo p = type.GetProperty(kv.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Keys with no matching property, and read-only properties, are skipped without
                // error.
                if (p == null || !p.CanWrite) continue;
                object value = kv.Value;
                Type target = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // A null value, or an empty string sent for a date, counts as unset.
                if (value == null || (target == typeof(DateTime) && value as string == ""))
                    value = null;
                else if (target == typeof(DateTime))
                    value = DateTime.ParseExact((string)value, "s", CultureInfo.InvariantCulture);
                else if (target == typeof(string))
                    value = Convert.ToString(value, CultureInfo.InvariantCulture);
                else
                    value = serializer.ConvertToType(value, p.PropertyType);
                // A null for a plain value type is not written, so the property keeps its
                // constructor value. For example, "Created": "" on a DateTime Created leaves
                // Created unchanged, while a null for a string or DateTime? is set.
                if (value != null || !p.PropertyType.IsValueType || target != p.PropertyType) p.SetValue(retval, value, null);
            }
            return retval;
        }
    }
}
