/*
 * Serializes and deserializes documents for NEST with one shared Newtonsoft.Json serializer that
 * writes null-valued properties instead of dropping them. The async members do all their work
 * synchronously and return completed tasks. Their cancellation tokens are never observed.
 * Helper.GetClient installs this class as the client's source serializer.
 */
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Imanami.Common.Elastic
{
    /// <summary>
    /// Source serializer for documents: Newtonsoft.Json, keeping the properties whose value is null.
    /// </summary>
    public class GroupIDNullableSerializer : IElasticsearchSerializer
    {
        /// <summary>
        /// NullValueHandling.Include makes properties whose value is null appear in the JSON as
        /// null.
        /// </summary>
        private readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });

        public GroupIDNullableSerializer(IElasticsearchSerializer builtin, IConnectionSettingsValues settings)
        {
        }

        public object Deserialize(Type type, Stream stream)
        {
            // Disposing the JsonTextReader also closes the StreamReader and, with Newtonsoft's
            // default settings, the stream it reads.
            using (var reader = new JsonTextReader(new StreamReader(stream)))
            {
                return serializer.Deserialize(reader, type);
            }
        }

        public T Deserialize<T>(Stream stream)
        {
            // Delegates to the non-generic overload and casts its object result to T.
            return (T)Deserialize(typeof(T), stream);
        }

        public Task<object> DeserializeAsync(Type type, Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(Deserialize(type, stream));
        }

        public Task<T> DeserializeAsync<T>(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(Deserialize<T>(stream));
        }

        public void Serialize<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None)
        {
            // leaveOpen true lets disposing the writer flush without closing the caller's stream.
            // UTF8Encoding(false) writes no byte-order mark.
            using (var writer = new JsonTextWriter(new StreamWriter(stream, new UTF8Encoding(false), 1024, true)))
            {
                // Converts NEST's formatting flag into Newtonsoft's formatting setting.
                writer.Formatting = formatting == SerializationFormatting.Indented ? Formatting.Indented : Formatting.None;
                serializer.Serialize(writer, data);
            }
        }

        public Task SerializeAsync<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None, CancellationToken cancellationToken = default(CancellationToken))
        {
            Serialize(data, stream, formatting);
            return Task.CompletedTask;
        }
    }
}
