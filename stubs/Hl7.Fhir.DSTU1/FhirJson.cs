// Stand-in for the Hl7.Fhir serializers (no Hl7.Fhir DSTU1 or STU3 package is served here): one reflection-based
// FHIR JSON reader/writer shared by the DSTU1 and STU3 stand-in models, with the model types both versions share. FHIR conventions: "resourceType",
// camelCase names, choice elements as name + type ("valueQuantity"), enum codes in lower case with hyphens,
// empty values left out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Hl7.Fhir.Model;
using Newtonsoft.Json.Linq;

namespace Hl7.Fhir.Serialization
{
    /// <summary>Names a class, property or enum value in FHIR JSON where the C# name doesn't give it.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class FhirNameAttribute : Attribute
    {
        public FhirNameAttribute(string name) => Name = name;

        public string Name { get; }
    }

    internal static class FhirJson
    {
        private static readonly Assembly Model = typeof(Resource).Assembly;

        private static readonly Dictionary<string, Type> ChoiceTypes = Model.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested)
            .ToDictionary(TypeName);

        public static string TypeName(Type type) =>
            type.GetCustomAttribute<FhirNameAttribute>()?.Name ?? (type.Name.StartsWith("Fhir") ? type.Name.Substring(4) : type.Name);

        public static JObject Write(object value, string resourceType = null)
        {
            var json = new JObject();
            if (resourceType != null || value is Resource) json["resourceType"] = resourceType ?? TypeName(value.GetType());
            foreach (var property in Properties(value.GetType()))
            {
                var item = property.GetValue(value);
                var token = ToToken(item);
                if (token == null) continue;
                var name = JsonName(property);
                if (IsChoice(property.PropertyType)) name += TypeName(item.GetType());
                json[name] = token;
            }
            return json;
        }

        private static JToken ToToken(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s.Length == 0 ? null : new JValue(s);
                case Enum e: return new JValue(Code(e));
                case DateTimeOffset d: return new JValue(d.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture));
                case DateTime d: return new JValue(d.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture));
                case Uri u: return new JValue(u.OriginalString);
                case byte[] b: return new JValue(Convert.ToBase64String(b));
                // A primitive is written as its bare value, so any Extension or ElementId on it is
                // dropped, and nothing of them is read back; the library keeps these in a sibling
                // property named with a leading underscore, such as _birthDate.
                case Primitive p: return ToToken(p.ObjectValue);
                case bool _:
                case int _:
                case long _:
                case decimal _: return new JValue(value);
                case IEnumerable list:
                    var array = new JArray(list.Cast<object>().Select(ToToken).Where(t => t != null));
                    return array.Count == 0 ? null : array;
                default:
                    var json = Write(value);
                    return json.Count == 0 ? null : json;
            }
        }

        public static object Read(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return token.ToString();
            if (type.IsEnum) return Enum.GetValues(type).Cast<Enum>().First(e => Code(e) == token.ToString());
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(token.ToString(), CultureInfo.InvariantCulture);
            if (type == typeof(DateTime)) return DateTime.Parse(token.ToString(), CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return new Uri(token.ToString(), UriKind.RelativeOrAbsolute);
            if (type == typeof(byte[])) return Convert.FromBase64String(token.ToString());
            if (type.IsPrimitive || type == typeof(decimal)) return token.ToObject(type);
            if (typeof(Primitive).IsAssignableFrom(type))
            {
                var primitive = (Primitive)Activator.CreateInstance(type);
                primitive.ObjectValue = Read(token, type.GetProperty("Value").PropertyType);
                return primitive;
            }
            if (type.IsArray) return ToArray(ReadList(token, type.GetElementType()), type.GetElementType());
            if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type)) return ReadList(token, type.GetGenericArguments()[0]);
            return ReadObject((JObject)token, type);
        }

        private static IList ReadList(JToken token, Type itemType)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            foreach (var item in (JArray)token) list.Add(Read(item, itemType));
            return list;
        }

        private static Array ToArray(IList list, Type itemType)
        {
            var array = Array.CreateInstance(itemType, list.Count);
            list.CopyTo(array, 0);
            return array;
        }

        private static object ReadObject(JObject json, Type type)
        {
            var resourceType = (string)json["resourceType"];
            if (resourceType != null && ModelInfo.FhirTypeToCsType.TryGetValue(resourceType, out var resource)) type = resource;
            else if (type.IsAbstract) type = Model.GetTypes().Single(t => type.IsAssignableFrom(t) && !t.IsAbstract);
            var value = Activator.CreateInstance(type, true);
            foreach (var property in Properties(type))
            {
                var name = JsonName(property);
                if (IsChoice(property.PropertyType))
                {
                    var choice = json.Properties().FirstOrDefault(p => p.Name.StartsWith(name) && ChoiceTypes.ContainsKey(p.Name.Substring(name.Length)));
                    if (choice != null) property.SetValue(value, Read(choice.Value, ChoiceTypes[choice.Name.Substring(name.Length)]));
                }
                else if (json[name] != null)
                {
                    property.SetValue(value, Read(json[name], property.PropertyType));
                }
            }
            return value;
        }

        private static IEnumerable<PropertyInfo> Properties(Type type) =>
            (type.BaseType == null ? Enumerable.Empty<PropertyInfo>() : Properties(type.BaseType))
            .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.CanRead && p.SetMethod != null && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0));

        private static bool IsChoice(Type type) => type.IsAbstract && typeof(Element).IsAssignableFrom(type);

        private static string JsonName(PropertyInfo property)
        {
            var name = property.GetCustomAttribute<FhirNameAttribute>()?.Name ?? property.Name.TrimEnd('_');
            if (name == "ElementId") name = "id";
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        private static string Code(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var name = field.GetCustomAttribute<FhirNameAttribute>()?.Name;
            if (name != null) return name;
            var code = string.Concat(value.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "-" + c : c.ToString()));
            return code.ToLowerInvariant();
        }
    }
}

namespace Hl7.Fhir.Model
{
    /// <summary>Maps FHIR resource type names to classes; resources defined outside the model are added to it.</summary>
    public static class ModelInfo
    {
        /// <summary>
        /// Only the concrete Resource classes of this assembly are keys here, under their FHIR
        /// names; the library's map also lists the data types, such as Quantity.
        /// </summary>
        public static readonly Dictionary<string, Type> FhirTypeToCsType = typeof(Resource).Assembly.GetTypes()
            .Where(t => typeof(Resource).IsAssignableFrom(t) && !t.IsAbstract)
            .ToDictionary(Hl7.Fhir.Serialization.FhirJson.TypeName);
    }

    public interface IExtendable
    {
        List<Extension> Extension { get; set; }
    }

    /// <summary>An element that FHIR JSON writes as a plain value.</summary>
    public abstract class Primitive : Element
    {
        public abstract object ObjectValue { get; set; }
    }

    public class FhirString : Primitive
    {
        public FhirString() { }
        public FhirString(string value) => Value = value;
        public string Value { get; set; }
        public override object ObjectValue { get => Value; set => Value = (string)value; }
    }

    public class Integer : Primitive
    {
        public Integer() { }
        public Integer(int? value) => Value = value;
        public int? Value { get; set; }
        public override object ObjectValue { get => Value; set => Value = (int?)value; }
    }

    public class Id : Primitive
    {
        public Id() { }
        public Id(string value) => Value = value;
        public string Value { get; set; }
        public override object ObjectValue { get => Value; set => Value = (string)value; }
    }
}
