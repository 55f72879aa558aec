/*
 * Turns objects into JSON with Newtonsoft or into XML with XmlSerializer.
 */
using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;

namespace App.Extensions;

/// <summary>
/// Методы расширения для объектов.
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// Сериализует объект в JSON.
    /// </summary>
    public static string ToJson(this object source, Formatting formatting = Formatting.None)
    {
        // Null properties are left out, and a property pointing back into an object already being
        // written is skipped instead of throwing.
        var settings = new JsonSerializerSettings
        {
            Formatting = formatting,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        // A null source is written as an empty object, giving "{}" rather than "null".
        return JsonConvert.SerializeObject(source ?? new { }, settings);
    }

    /// <summary>
    /// Сериализует объект в XML.
    /// </summary>
    public static string ToXml<T>(this T source) where T : class
    {
        // The serializer is built for the static type T, not the runtime type of source.
        var serializer = new XmlSerializer(typeof(T));

        using var writer = new StringWriter();
        serializer.Serialize(writer, source);
        return writer.ToString();
    }
}
