using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;

namespace App.Extensions;

/// <summary>
/// Методы расширения для строк.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    ///  Десериализует объект из JSON.
    /// </summary>
    public static T FromJson<T>(this string source)
        => JsonConvert.DeserializeObject<T>(source);

    /// <summary>
    /// Десериализует объект из XML.
    /// </summary>
    public static T FromXml<T>(this string value)
    {
        // A null value throws here, and the result is cast to T without a type check.
        using var reader = new StringReader(value);
        var serializer = new XmlSerializer(typeof(T));
        return (T)serializer.Deserialize(reader);
    }
}
