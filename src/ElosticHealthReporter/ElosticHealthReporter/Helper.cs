/*
 * Builds a NEST client for the single node at localhost:9200 that uses GroupIDNullableSerializer
 * for documents.
 */
using Elasticsearch.Net;
using Nest;
using System;

namespace Imanami.Common.Elastic
{
    public static class Helper
    {
        /// <summary>
        /// Client for the local node of GroupID's Elasticsearch, without credentials.
        /// </summary>
        public static ElasticClient GetClient()
        {
            var connectionSettings = new ConnectionSettings(new SingleNodeConnectionPool(new Uri("http://localhost:9200")),
                (builtin, connSettings) => new GroupIDNullableSerializer(builtin, connSettings));

            // Failed requests throw exceptions instead of returning invalid responses.
            connectionSettings.ThrowExceptions(true);

            return new ElasticClient(connectionSettings);
        }
    }
}
