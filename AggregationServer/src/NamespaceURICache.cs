using AggregationServer;
using Microsoft.Extensions.Logging;
using Opc.Ua;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AggregationServer
{
    /// <summary>
    /// Manages a local cache of namespace URIs added to the local namespace table by the <see cref="Opc.Ua.Gateway.Server.ConfiguredEndpointMonitoredItem" /> type,
    /// serializes and deserializes those updates to and from then underlying <see cref="INamespaceURICacheSerializer" /> implementation, and provides
    /// utility API for managing cache entries (e.g. removing entries for a given namespace index or namespace URI).
    /// </summary>
    public class NamespaceURICache
    {
        /// <summary>
        /// Only this serializer persists the cache; every change that returns early or hits no
        /// matching entry skips it, so the saved copy is written only when something changed.
        /// </summary>
        private INamespaceURICacheSerializer namespaceURICacheSerializer;

        /// <summary>
        /// Marks a reserved index with no real URI; Update may overwrite such an entry in place,
        /// while any other occupant of the index is kept and logged as an error.
        /// </summary>
        public static readonly string namespaceURIGapEntry = " ";
        private readonly Log m_log = new Log();

        private Dictionary<uint, string> cache = new Dictionary<uint, string>();

        public int Count { get { return cache.Count; } }

        /// <summary>
        /// Initialize the <see cref="NamespaceURICache"/>.
        /// </summary>
        public NamespaceURICache(
            INamespaceURICacheSerializer serializer)
        {
            namespaceURICacheSerializer = serializer;
        }

        /// <summary>
        /// Populate the cache using entries read from the underyling INamespaceURICacheSerializer
        /// </summary>
        public void Load()
        {
            m_log.Do.LogTrace("Loading namespace cache from file.");
            // Deserialize replaces the whole dictionary, so whatever the serializer hands back,
            // including null, becomes the cache; later members other than GetHighestNamespaceIndex
            // do not guard against null.
            namespaceURICacheSerializer.Deserialize(out cache);
            m_log.Do.LogTrace("Dumping namespace cache contents after load");
            if (cache != null && cache.Count > 0)
            {
                foreach (var kvp in cache)
                {
                    m_log.Do.LogTrace($"index '{kvp.Key}' uri '{kvp.Value}'");
                }
            }
            else
            {
                m_log.Do.LogTrace("cache is empty after loading.");
            }
        }

        /// <summary>
        /// Performs an update of the local namespace cache, typically from a recently activated <see cref="Opc.Ua.Gateway.Server.ConfiguredEndpointMonitoredItem"/>.
        /// The activated monitored item will have created and added remote namespace URI entries to the local namespace table, which this method requires as input.
        /// Using the input parameters, the local cache will be updated which defines remote namespace URIs and their local namespace table index, which
        /// is useful for synchronizing those index:uri pairs later on when reloading the config from disk.
        /// </summary>
        /// <param name="namespaceMapper">Tracks mappings between indexes used in the local and remote namespace tables.</param>
        /// <param name="applicationUri">The local namespace entries specified in the <see cref="NamespaceMapper"/> use the exact remote uri value assigned to them, when storing namespaces in the local table, avoiding collisions with any pre-existing local namespace entries.
        /// This parameter is prepended to the remote namespace uri value when storing it as a cache entry. It should represent the originating server of the monitored item, typically the Application Uri.</param>
        public void Update(
            NamespaceMapper namespaceMapper,
            string applicationUri
            )
        {
            var saveUpdate = false;
            var localNamespaceURIs = namespaceMapper.LocalNamespaceUris;
            var remoteNamespaceURIs = namespaceMapper.RemoteNamespaceUris;

            // Create a list of any entries in the cache with the originating application uri, used below
            // to delete existing cache entries when those entries don't have a corresponding remote namespace uri
            List<string> obsoleteCacheEntries = cache.Where(kvp => kvp.Value.StartsWith(applicationUri + ":", StringComparison.Ordinal)).Select(kvp => kvp.Value).ToList();

            // Read the entries the activated monitored item added to the local namespace table and add those to the namespace cache
            for (uint i = 0; i < remoteNamespaceURIs.Count; i++)
            {
                var remoteNamespace = remoteNamespaceURIs.GetString(i);
                remoteNamespace = applicationUri + ":" + remoteNamespace;

                // If we already have an entry with this value it is at the correct index too (since they were added to the namespace table with just one index)
                // No point checking to see if they match (would just be redundant)
                if (cache.Values.Any(v => v == remoteNamespace))
                {
                    obsoleteCacheEntries.Remove(remoteNamespace);
                    continue;
                }

                // Check for a matching entry in the nodeset table
                for (uint j = 0; j < localNamespaceURIs.Count; j++)
                {
                    // The local table must already hold the prefixed URI; if no local index
                    // matches, nothing is added and an older entry for it is still pruned.
                    if (localNamespaceURIs.GetString(j) == remoteNamespace)
                    {
                        // TryAdd fails when the index is taken, which is the only case that needs
                        // the gap check below.
                        if (!cache.TryAdd(j, remoteNamespace))
                        {
                            if (cache[j] == namespaceURIGapEntry)
                            {
                                cache[j] = remoteNamespace;
                                saveUpdate = true;
                            }
                            else
                            {
                                m_log.Do.LogError($"Failure adding remote namespace URI '{remoteNamespace}' to the namespace cache at index '{j}'. The namespace currently at that index is '{cache[j]}'");
                            }
                        }
                        else
                        {
                            saveUpdate = true;
                        }
                        obsoleteCacheEntries.Remove(remoteNamespace);
                        break;
                    }
                }
            }

            if (obsoleteCacheEntries.Count > 0)
            {
                // any cache entries we didn't find are expected to be deleted.
                // This happens if the monitored items are deactivated and then activated.
                // Essentially we want to keep the namespace cache aligned with the local namespace table (mainly for use after subsequent restarts).
                foreach (string namespaceURI in obsoleteCacheEntries)
                {
                    try
                    {
                        // First throws when no entry matches, e.g. if the same value was listed
                        // twice in obsoleteCacheEntries; the catch turns that into a trace message
                        // instead of aborting the rest of the pruning.
                        var removedIndex = cache.First(kvp => kvp.Value == namespaceURI).Key;
                        cache.Remove(removedIndex);
                        saveUpdate = true;
                    }
                    catch (Exception e)
                    {
                        m_log.Do.LogTrace(e, "Expected to find and remove namespaceURI '" + namespaceURI + "' from the namespace cache but it wasn't there.");
                    }
                }
            }

            if (saveUpdate)
            {
                // Cache should preserve order it was loaded in, which likely means that it is already ordered.
                // Adding this ordering step for tidyness sake.
                cache = cache.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                namespaceURICacheSerializer.Serialize(cache);
            }
        }

        public void RemoveUriForIndex(uint index)
        {
            if (!cache.ContainsKey(index))
            {
                m_log.Do.LogWarning($"Failure removing namespace URI for index '{index}' because an entry with that index does not exist.");
                return;
            }

            cache.Remove(index);
            // Removing by index writes straight away, unlike Update which writes only after all
            // changes.
            namespaceURICacheSerializer.Serialize(cache);
            return;
        }

        /// <summary>
        /// Use to remove all entries from the cache with matching uniqueServerURN's, when clearing configurations created in the current session (i.e. the _new_ button functionality).
        /// </summary>
        /// <param name="uniqueServerURN"></param>
        public void RemoveAllURIsThatIncludeURN(string uniqueServerURN)
        {
            // Note: serialize cache after update to align with "new" functionality in the cs_interface.
            // This method is basically used to support the equivalent _new_ action on the admin UI.
            var indexes = cache.Where(kvp => kvp.Value.StartsWith(uniqueServerURN + ":", StringComparison.Ordinal)).Select(kvp => kvp.Key).ToList();
            foreach (var index in indexes)
            {
                cache.Remove(index);
            }
            if (indexes.Count > 0)
            {
                namespaceURICacheSerializer.Serialize(cache);
            }
        }

        public string? GetUri(uint index)
        {
            if (cache.TryGetValue(index, out var value))
            {
                return value;
            }
            return null;
        }

        public string[] GetURIs()
        {
            return cache.Values.ToArray();
        }

        private int GetHighestNamespaceIndex(Dictionary<uint, string> namespaceCache)
        {
            // Returns -1 for an empty or null cache so the caller can tell "no entries" from a
            // highest index of 0.
            if (cache == null || cache.Count == 0)
            {
                return -1;
            }
            return (int)namespaceCache.MaxBy(kvp => kvp.Key).Key;
        }

        /// <summary>
        /// Merges the local namespace table with the namespace URIs held in the cache.
        /// </summary>
        /// <param name="namespaceTable">The base local namespaceTable (without the aggregated names).</param>
        /// <returns>StringTable containing both the base namespace and the aggregated namespaces.</returns>
        public NamespaceTable MergeNamespaceTable(NamespaceTable namespaceTable)
        {
            var highestIndexInCache = GetHighestNamespaceIndex(cache);
            // The merged table covers the larger of the base table and the highest cached index,
            // e.g. 3 base entries and a cached index 5 give length 6.
            var length = Math.Max(namespaceTable.Count, (highestIndexInCache < 0 ? 0 : highestIndexInCache + 1));
            // Indices filled by neither source keep " ", the same value as namespaceURIGapEntry,
            // so index positions after them stay fixed.
            var namespaces = Enumerable.Repeat(" ", length).ToList();
            for (int i = 0; i < length; i++)
            {
                var namespaceTableString = namespaceTable.GetString((uint)i);
                var cacheString = GetUri((uint)i);
                if (namespaceTableString != null || cacheString != null)
                {
                    if (namespaceTableString == null && cacheString != null)
                    {
                        namespaces[i] = cacheString;
                    }
                    else if (namespaceTableString != null && cacheString == null)
                    {
                        namespaces[i] = namespaceTableString;
                    }
                    else if (namespaceTableString != null && cacheString != null)
                    {
                        // On a clash the base table wins and the cached URI is dropped from the
                        // merge but stays in the cache.
                        namespaces[i] = namespaceTableString;
                        m_log.Do.LogError($"Merging namespace table and the table and cache have a uri at index '{i}', taking the one from the namespace table: namespaceTableString '{namespaceTableString}', cacheString '{cacheString}'");
                    }
                }
            }
            return new NamespaceTable(namespaces);
        }
    };
}
