using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AggregationServer
{
    /// <summary>
    /// Serializes the namespace cache object.
    /// </summary>
    public class NamespaceURICacheSerializer : INamespaceURICacheSerializer
    {
        string namespacesFilePath;

        readonly Log m_log = new Log(PathUtils.GetCurrentFilePath());

        public NamespaceURICacheSerializer(string _namespacesFilePath)
        {
            namespacesFilePath = _namespacesFilePath;
        }

        /// <summary>
        /// Serializes the namespace cache object to disk.
        /// </summary>
        /// <param name="namespaceURICache">
        /// A dictionary that maps from remote URI index -> local URI index.
        /// </param>
        public void Serialize(Dictionary<uint, string> namespaceURICache)
        {
            // With no path, nothing is written and the caller is not told, because the failure is
            // only logged.
            if (namespacesFilePath == null)
            {
                m_log.Do.LogError("namespacesFilePath is null, unable to serialize the namespace cache.");
                return;
            }

            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            try
            {
                // Each call replaces the whole file. The uint keys are written as JSON property
                // names, so key 3 becomes "3".
                File.WriteAllText(namespacesFilePath, JsonSerializer.Serialize(namespaceURICache, jsonOptions));
            }
            catch (Exception ex)
            {
                // IO and serialization failures are logged, not thrown, so the previous file
                // content may remain.
                m_log.Do.LogError(ex, "Failure while serializing the namespace cache to disk.");
            }
        }

        /// <summary>
        /// Loads the namespace cache object from disk.
        /// </summary>
        /// <param name="namespaceURICache">
        /// A dictionary that maps from remote URI index -> local URI index.
        /// </param>
        public void Deserialize(out Dictionary<uint, string> namespaceURICache)
        {
            // Set to a default and modified if the file exists and can be deserialized.
            namespaceURICache = new Dictionary<uint, string>();

            if (namespacesFilePath == null)
            {
                m_log.Do.LogError("namespacesFilePath is null, unable to deserialize namespace cache.");
                return;
            }

            if (File.Exists(namespacesFilePath))
            {
                try
                {
                    string json = File.ReadAllText(namespacesFilePath);
                    // A file that holds the JSON literal null yields a null dictionary rather than
                    // an empty one.
                    namespaceURICache = JsonSerializer.Deserialize<Dictionary<uint, string>>(json);
                }
                catch (Exception ex)
                {
                    // On failure, the empty dictionary assigned at the start is kept.
                    m_log.Do.LogWarning(
                        ex,
                        "Failure while deserializing the namespace cache from disk, the namespace cache will default to empty.");
                }
            }
            else
            {
                m_log.Do.LogTrace($"Failed to locate the namespace cache file '{namespacesFilePath}' on disk, the namespace cache will default to empty.");
            }
        }
    }
}
