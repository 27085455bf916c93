using System;
using System.Collections.Concurrent;

namespace ZENSANIA.Data.ORM
{
    /// <summary>
    /// The mapping data of a type, made once per type and kept.
    /// </summary>
    public sealed class MappingMetaData
    {
        private static readonly ConcurrentDictionary<Type, MappingMetaData> cache = new ConcurrentDictionary<Type, MappingMetaData>();

        private MappingMetaData(Type type)
        {
            Type = type;
        }

        /// <summary>
        /// The mapped type.
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// Returns the mapping data of <paramref name="type"/>, made on its first request.
        /// </summary>
        public static MappingMetaData Create(Type type)
        {
            return cache.GetOrAdd(type, t => new MappingMetaData(t));
        }
    }
}
