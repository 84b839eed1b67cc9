/*
 * Turns objects into XML files and back by reflection, in XmlSerializer's element layout.
 * SerializeToFile builds the tree with ToElement: simple values become element text, list items
 * become child elements, and other objects get one element per member from XmlMembers.Of.
 * DeserializeTypeFile loads the file, and FromElement rebuilds the objects by matching child
 * elements to the same member list by encoded name. Both directions share XmlMembers for picking
 * members and for the text form of simple values, so a change to Of, ToText or FromText must keep
 * writer and reader in step. Failures are logged according to the type's options attribute and
 * then passed on to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace TubeStorage.Xml
{
  /// <summary>
  /// Writes objects as XML in the layout XmlSerializer uses (one element per member, list items
  /// as child elements), but also writes properties with non-public setters and non-public
  /// members marked XmlSerializeNonPublic. XmlIgnore, static, read-only and get-only members are
  /// left out. An object whose type differs from the declared one carries a "type" attribute.
  /// </summary>
  public static class CustomXmlSerializer
  {
    public enum EncodingEnum
    {
      Utf8,
      /// <summary>ISO-8859-1, one byte per character.</summary>
      HighAscii
    }

    internal const string TypeAttribute = "type";
    /// <summary>
    /// This is the xsi:nil attribute name; SerializeToFile also declares its namespace on the root
    /// under the prefix xsi, so nil items are written as xsi:nil.
    /// </summary>
    internal static readonly XName Nil = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "nil";

    /// <summary>
    /// Writes the object to the file, creating its folder. The application name and version go
    /// into attributes of the root element.
    /// </summary>
    public static void SerializeToFile(object obj, string fileName, EncodingEnum encoding, string application, object version, FileOptions options)
    {
      // The options come from the runtime type and are fetched before the try, so the catch filter
      // can use them.
      var settings = CustomXmlSerializationOptionsAttribute.For(obj.GetType());
      try
      {
        // The root element is named after the runtime type, with characters that are not allowed
        // in an XML name escaped; declared and runtime types are the same here, so the root never
        // carries a type attribute.
        var root = ToElement(XmlConvert.EncodeLocalName(obj.GetType().Name), obj.GetType(), obj);
        root.SetAttributeValue("application", application);
        // XElement.SetAttributeValue with a null value writes no attribute, so a null version or
        // application simply leaves that attribute out.
        root.SetAttributeValue("version", version);
        root.SetAttributeValue(XNamespace.Xmlns + "xsi", Nil.NamespaceName);

        // GetFullPath is applied first because GetDirectoryName of a bare "item.xml" is empty, and
        // CreateDirectory would throw on that.
        string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
        Directory.CreateDirectory(folder);
        // FileMode.Create truncates an existing file, so writing an item replaces it whole.
        // FileShare.None keeps other readers out until the writer is closed.
        using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, options))
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = GetEncoding(encoding), Indent = true }))
        {
          new XDocument(root).Save(writer);
        }
      }
      catch (Exception ex) when (Log(settings, ex, fileName))
      {
        throw;
      }
    }

    /// <summary>
    /// This always returns false, so as an exception filter it logs without catching, and the
    /// exception continues to the caller untouched.
    /// </summary>
    internal static bool Log(CustomXmlSerializationOptionsAttribute settings, Exception ex, string fileName)
    {
      if (settings.LoggingExceptions)
        Trace.TraceError("XML serialization of {0} failed: {1}", fileName, ex);
      return false;
    }

    internal static Encoding GetEncoding(EncodingEnum encoding)
    {
      // HighAscii maps to ISO-8859-1. UTF-8 is written without a byte order mark.
      return encoding == EncodingEnum.HighAscii ? Encoding.GetEncoding("iso-8859-1") : new UTF8Encoding(false);
    }

    private static XElement ToElement(string name, Type declared, object value)
    {
      var element = new XElement(name);
      Type type = value.GetType();
      // Boxing an int? yields an int, so a member declared int? holding 5 gets no attribute. A
      // member declared Base holding a Derived gets type="Ns.Derived, AsmName", which Type.GetType
      // in FromElement resolves.
      if (type != declared && Nullable.GetUnderlyingType(declared) != type)
        element.SetAttributeValue(TypeAttribute, type.FullName + ", " + type.Assembly.GetName().Name);

      // The simple check comes before the IList check because byte[] is also an IList; this makes
      // it base64 text instead of one element per byte.
      if (XmlMembers.IsSimple(type))
      {
        element.Value = XmlMembers.ToText(value);
      }
      else if (value is IList list)
      {
        Type itemType = XmlMembers.ItemType(type);
        foreach (object item in list)
        {
          // A null item keeps its place, marked nil as XmlSerializer does.
          element.Add(item != null ? ToElement(XmlMembers.ItemName(item.GetType() == itemType ? itemType : item.GetType()), itemType, item)
            : new XElement(XmlMembers.ItemName(itemType), new XAttribute(Nil, true)));
        }
      }
      else
      {
        foreach (var member in XmlMembers.Of(type))
        {
          object memberValue = member.GetValue(value);
          // A null member is not written at all, so on reading that member keeps whatever the
          // constructor set.
          if (memberValue != null)
            element.Add(ToElement(XmlConvert.EncodeLocalName(member.Name), member.Type, memberValue));
        }
      }
      return element;
    }
  }

  /// <summary>
  /// Reads XML written by CustomXmlSerializer. Objects are made through their parameterless
  /// constructor, public or not; members missing from the file keep what the constructor set,
  /// lists and arrays are replaced by the stored ones.
  /// </summary>
  public static class CustomXmlDeserializer
  {
    public static T DeserializeTypeFile<T>(string fileName)
    {
      // This overload reads the file as UTF-8, which is the encoding WatchingDirectoryQueue uses
      // when it writes.
      return DeserializeTypeFile<T>(fileName, CustomXmlSerializer.EncodingEnum.Utf8);
    }

    public static T DeserializeTypeFile<T>(string fileName, CustomXmlSerializer.EncodingEnum encoding)
    {
      var settings = CustomXmlSerializationOptionsAttribute.For(typeof(T));
      try
      {
        // Byte order mark detection is on, so a BOM in the file overrides the encoding passed in.
        using (var reader = new StreamReader(fileName, CustomXmlSerializer.GetEncoding(encoding), true))
        {
          // The name of the root element is not checked; only its content and its attributes
          // decide the result.
          return (T)FromElement(XDocument.Load(reader).Root, typeof(T));
        }
      }
      catch (Exception ex) when (CustomXmlSerializer.Log(settings, ex, fileName))
      {
        throw;
      }
    }

    private static object FromElement(XElement element, Type declared)
    {
      // A missing attribute casts to a null bool?, which makes the test false.
      if ((bool?)element.Attribute(CustomXmlSerializer.Nil) == true)
        return null;
      Type type = declared;
      var typeName = (string)element.Attribute(CustomXmlSerializer.TypeAttribute);
      if (typeName != null)
        type = Type.GetType(typeName, true);
      // A Nullable declared type is unwrapped, so int? is parsed as plain int text.
      type = Nullable.GetUnderlyingType(type) ?? type;

      if (XmlMembers.IsSimple(type))
        return XmlMembers.FromText(element.Value, type);

      // Arrays are handled before Activator because they have no parameterless constructor. For
      // example, <int>1</int><int>2</int> become the object[] {1, 2}, and Array.Copy unboxes them
      // into an int[].
      if (type.IsArray)
      {
        Type itemType = type.GetElementType();
        var items = element.Elements().Select(e => FromElement(e, itemType)).ToArray();
        var array = Array.CreateInstance(itemType, items.Length);
        Array.Copy(items, array, items.Length);
        return array;
      }

      // A type without a parameterless constructor throws MissingMethodException here.
      object obj = Activator.CreateInstance(type, nonPublic: true);
      // Stored items are appended after anything the constructor already put into the list.
      if (obj is IList list)
      {
        Type itemType = XmlMembers.ItemType(type);
        foreach (var child in element.Elements())
          list.Add(FromElement(child, itemType));
        return obj;
      }

      // Of yields base members first, so when a derived member has the same encoded name, the
      // indexer lets it replace the base entry.
      var members = new Dictionary<string, XmlMembers>();
      foreach (var member in XmlMembers.Of(type))
        members[XmlConvert.EncodeLocalName(member.Name)] = member;
      foreach (var child in element.Elements())
      {
        XmlMembers target;
        // Child elements with no matching member are skipped, so a file with extra or renamed
        // elements still loads.
        if (members.TryGetValue(child.Name.LocalName, out target))
          target.SetValue(obj, FromElement(child, target.Type));
      }
      return obj;
    }
  }

  /// <summary>
  /// The members of a type that go to XML, and the text form of simple values.
  /// </summary>
  internal sealed class XmlMembers
  {
    private readonly FieldInfo fieldInfo;
    private readonly PropertyInfo propertyInfo;

    private XmlMembers(FieldInfo fieldInfo, PropertyInfo propertyInfo)
    {
      this.fieldInfo = fieldInfo;
      this.propertyInfo = propertyInfo;
    }

    /// <summary>
    /// Exactly one of the two infos is set; the other is null.
    /// </summary>
    public string Name => fieldInfo?.Name ?? propertyInfo.Name;
    public Type Type => fieldInfo?.FieldType ?? propertyInfo.PropertyType;
    public object GetValue(object obj) => fieldInfo != null ? fieldInfo.GetValue(obj) : propertyInfo.GetValue(obj, null);

    public void SetValue(object obj, object value)
    {
      if (fieldInfo != null)
        fieldInfo.SetValue(obj, value);
      else
        propertyInfo.SetValue(obj, value, null);
    }

    /// <summary>
    /// Base class members first, each class's fields before its properties.
    /// </summary>
    public static IEnumerable<XmlMembers> Of(Type type)
    {
      // The stack reverses the walk up the inheritance chain, so the top base class comes out
      // first; object itself is left out.
      var chain = new Stack<Type>();
      for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
        chain.Push(t);

      // DeclaredOnly makes each class contribute only its own members, so no member is listed
      // twice through inheritance.
      const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
      foreach (Type t in chain)
      {
        foreach (var f in t.GetFields(flags))
        {
          // Event backing fields have delegate types, so this excludes events.
          if (Wanted(f, f.IsPublic) && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType))
            yield return new XmlMembers(f, null);
        }
        foreach (var p in t.GetProperties(flags))
        {
          var getter = p.GetGetMethod(true);
          // Both accessors are required, in any visibility, and the getter decides whether the
          // property counts as public. An override is skipped in the class that overrides it,
          // because its base definition is declared higher up; it is listed once at the base
          // class, and GetValue dispatches virtually.
          if (getter != null && p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0
              && Wanted(p, getter.IsPublic) && getter.GetBaseDefinition().DeclaringType == t)
            yield return new XmlMembers(null, p);
        }
      }
    }

    private static bool Wanted(MemberInfo member, bool isPublic)
    {
      // XmlIgnore wins even over XmlSerializeNonPublic.
      if (member.IsDefined(typeof(XmlIgnoreAttribute), true))
        return false;
      return isPublic || member.IsDefined(typeof(XmlSerializeNonPublicAttribute), true);
    }

    public static bool IsSimple(Type type)
    {
      return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
        || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeSpan) || type == typeof(byte[]);
    }

    public static string ToText(object value)
    {
      switch (value)
      {
        case string s: return s;
        case bool b: return XmlConvert.ToString(b);
        case DateTime d: return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
        case TimeSpan ts: return XmlConvert.ToString(ts);
        case byte[] bytes: return Convert.ToBase64String(bytes);
        // Flags are written space-separated like XmlSerializer writes them: "A, B" becomes "A B".
        // FromText turns the spaces back into commas for Enum.Parse.
        case Enum e: return e.ToString().Replace(",", "");
        case double d: return XmlConvert.ToString(d);
        case float f: return XmlConvert.ToString(f);
        // A char is written as its numeric code, so 'A' becomes "65".
        case char c: return XmlConvert.ToString((ushort)c);
        // The invariant culture makes decimal 1.5 come out as "1.5" in any locale.
        default: return Convert.ToString(value, CultureInfo.InvariantCulture);
      }
    }

    public static object FromText(string text, Type type)
    {
      if (type == typeof(string)) return text;
      if (type == typeof(bool)) return XmlConvert.ToBoolean(text);
      if (type == typeof(DateTime)) return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
      if (type == typeof(TimeSpan)) return XmlConvert.ToTimeSpan(text);
      if (type == typeof(byte[])) return Convert.FromBase64String(text);
      if (type == typeof(Guid)) return new Guid(text);
      if (type.IsEnum) return Enum.Parse(type, text.Trim().Replace(' ', ','));
      if (type == typeof(double)) return XmlConvert.ToDouble(text);
      if (type == typeof(float)) return XmlConvert.ToSingle(text);
      if (type == typeof(char)) return (char)XmlConvert.ToUInt16(text);
      // Guid has its own branch above, because Convert.ChangeType cannot produce a Guid.
      return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public static Type ItemType(Type listType)
    {
      if (listType.IsArray)
        return listType.GetElementType();
      // The list type itself is included so that a declared IList<T> interface is recognized. A
      // non-generic list such as ArrayList falls back to object.
      var generic = listType.GetInterfaces().Concat(new[] { listType })
        .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
      return generic != null ? generic.GetGenericArguments()[0] : typeof(object);
    }

    /// <summary>
    /// Item element names as XmlSerializer gives them: XML schema names for simple types, the
    /// class name otherwise.
    /// </summary>
    public static string ItemName(Type type)
    {
      // GetTypeCode of an enum returns the code of its underlying type, so an int-based enum item
      // is named "int". Codes not listed, such as Decimal or Char, fall through to the type name.
      switch (Type.GetTypeCode(type))
      {
        case TypeCode.Int32: return "int";
        case TypeCode.Int64: return "long";
        case TypeCode.Int16: return "short";
        case TypeCode.Byte: return "unsignedByte";
        case TypeCode.UInt32: return "unsignedInt";
        case TypeCode.Double: return "double";
        case TypeCode.Single: return "float";
        case TypeCode.Boolean: return "boolean";
        case TypeCode.String: return "string";
        case TypeCode.DateTime: return "dateTime";
      }
      // The arity suffix is cut from generic names, so List`1 becomes "List".
      return XmlConvert.EncodeLocalName(type.IsGenericType ? type.Name.Substring(0, type.Name.IndexOf('`')) : type.Name);
    }
  }
}
