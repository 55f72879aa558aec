// Stand-in for the Nancy web framework: binding the JSON request body to a model.
using System.Text;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            CheckAdditionalContent = true,
        };

        /// <summary>Deserializes the request body as JSON; invalid or empty JSON throws.</summary>
        public static T Bind<T>(this INancyModule module)
        {
            var body = module?.Context?.Request?.Body
                ?? throw new InvalidOperationException("There is no request to bind from.");

            if (body.CanSeek)
            {
                body.Position = 0;
            }

            string json;
            using (var reader = new StreamReader(body, Encoding.UTF8, true, 4096, leaveOpen: true))
            {
                json = reader.ReadToEnd();
            }

            var model = JsonConvert.DeserializeObject<T>(json, Settings);
            if (model == null)
            {
                throw new InvalidOperationException($"The request body holds no JSON value for {typeof(T).Name}.");
            }

            return model;
        }
    }
}
