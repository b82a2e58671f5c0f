using System;

namespace Internals
{
    internal static class MetadataResolver
    {
        /// <summary>
        /// The type with the given TypeDef token in this module.
        /// </summary>
        internal static RuntimeTypeHandle GetTypeHandleFromToken(int token)
        {
            return typeof(MetadataResolver).Module.ResolveType(token).TypeHandle;
        }
    }
}
