using System;

namespace TubeStorage.Xml
{
  /// <summary>
  /// Marks a non-public field or property that CustomXmlSerializer writes and reads like a
  /// public one.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public sealed class XmlSerializeNonPublicAttribute : Attribute
  {
  }

  /// <summary>
  /// How CustomXmlSerializer and CustomXmlDeserializer treat a type. Without the attribute
  /// exceptions are logged and no binary formatter is used.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
  public sealed class CustomXmlSerializationOptionsAttribute : Attribute
  {
    public CustomXmlSerializationOptionsAttribute(bool loggingExceptions, bool runningBinaryFormatter, bool useBinaryFormatterIfFailureOnFirstTry)
    {
      LoggingExceptions = loggingExceptions;
      RunningBinaryFormatter = runningBinaryFormatter;
      UseBinaryFormatterIfFailureOnFirstTry = useBinaryFormatterIfFailureOnFirstTry;
    }

    public bool LoggingExceptions { get; }
    public bool RunningBinaryFormatter { get; }
    public bool UseBinaryFormatterIfFailureOnFirstTry { get; }

    internal static CustomXmlSerializationOptionsAttribute For(Type type)
    {
      return (CustomXmlSerializationOptionsAttribute)GetCustomAttribute(type, typeof(CustomXmlSerializationOptionsAttribute))
        ?? new CustomXmlSerializationOptionsAttribute(true, false, false);
    }
  }
}
