/*
 * Runs a filter on a searcher and returns results as nested maps from string keys to lists of
 * values.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace MeshServersCommon.code
{
    public interface IDirectorySearcherWrapper
    {
        Dictionary<string, Dictionary<string, List<object>>> FindAll(DirectorySearcher forest, string filter);
    }
}
