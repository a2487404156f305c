// Stand-in for DevExpress.Utils.Serializing (not served by any registry): writes and reads the XtraSerializer XML
// layout form the project's files parse (property elements named after the object's public properties).
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DevExpress.Utils.Serializing
{
    public class XmlXtraSerializer
    {
        /// <summary>
        /// The options argument is ignored in this stub, unlike DevExpress, whose serializer uses
        /// the layout options to decide which properties are stored.
        /// </summary>
        public void SerializeObject(object obj, Stream stream, string appName, OptionsLayoutBase options)
        {
            var root = new XElement("XtraSerializer", new XAttribute("version", "1.0"), new XAttribute("application", appName));
            Write(root, obj, 0);
            new XDocument(root).Save(stream);
        }

        static bool Simple(Type type) { type = Nullable.GetUnderlyingType(type) ?? type; return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime); }

        static void Write(XElement parent, object obj, int depth)
        {
            if (obj == null || depth > 4) return;
            foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(obj))
            {
                if (!p.IsBrowsable || p.Attributes[typeof(XtraSerializableAttribute)] == null) continue;
                object value; try { value = p.GetValue(obj); } catch (Exception) { continue; }
                if (value == null) continue;
                if (Simple(p.PropertyType)) parent.Add(new XElement("property", new XAttribute("name", p.Name), Convert.ToString(value, CultureInfo.InvariantCulture)));
                else if (value is IEnumerable items && !(value is string))
                {
                    var list = new XElement("property", new XAttribute("name", p.Name), new XAttribute("iskey", "true"));
                    int index = 0;
                    foreach (object item in items)
                    {
                        index++;
                        // Simple values (filter values) are written with their type, as the project's readers take them.
                        if (item != null && Simple(item.GetType())) { list.Add(new XElement("property", new XAttribute("name", "Value"), new XAttribute("type", item.GetType().FullName), Convert.ToString(item, CultureInfo.InvariantCulture))); continue; }
                        var element = new XElement("property", new XAttribute("name", "Item" + index), new XAttribute("isnull", "true"), new XAttribute("iskey", "true")); Write(element, item, depth + 1); list.Add(element);
                    }
                    list.Add(new XAttribute("value", index));
                    parent.Add(list);
                }
                else { var element = new XElement("property", new XAttribute("name", p.Name), new XAttribute("isnull", "true"), new XAttribute("iskey", "true")); Write(element, value, depth + 1); parent.Add(element); }
            }
        }

        /// <summary>Sets the simple properties named in the layout back onto obj; items of a collection are matched by the key property.</summary>
        internal static void Restore(object obj, XElement node, string key)
        {
            var properties = TypeDescriptor.GetProperties(obj);
            foreach (var child in node.Elements("property"))
            {
                var p = properties[(string)child.Attribute("name") ?? ""];
                if (p == null) continue;
                object value = p.GetValue(obj);
                if (child.HasElements && value is IEnumerable items && !(value is string))
                {
                    foreach (var item in child.Elements("property"))
                    {
                        var id = item.Elements("property").FirstOrDefault(e => (string)e.Attribute("name") == key);
                        var target = id == null ? null : items.Cast<object>().FirstOrDefault(o => Equals(TypeDescriptor.GetProperties(o)[key]?.GetValue(o), id.Value));
                        if (target != null) Restore(target, item, key);
                    }
                }
                else if (child.HasElements) { if (value != null) Restore(value, child, key); }
                else if (!p.IsReadOnly && Simple(p.PropertyType))
                {
                    var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    p.SetValue(obj, type.IsEnum ? Enum.Parse(type, child.Value) : Convert.ChangeType(child.Value, type, CultureInfo.InvariantCulture));
                }
            }
        }
    }

    /// <summary>Marks the properties the layout serializer writes.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    sealed class XtraSerializableAttribute : Attribute { }
}
