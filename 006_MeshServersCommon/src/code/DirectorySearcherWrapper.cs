/*
 * Runs a directory search and flattens the results into nested dictionaries. Each object found
 * becomes a map from property name to its list of values. The outer dictionary stores each such
 * map under the object's distinguished name.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace MeshServersCommon.code
{
    public class DirectorySearcherWrapper : IDirectorySearcherWrapper
    {   
        public Dictionary<string,Dictionary<string, List<object>>> FindAll(DirectorySearcher forest, string filter)
        {
            Dictionary<string, Dictionary<string, List<object>>> results = new Dictionary<string, Dictionary<string, List<object>>>();
            // The searcher passed in is disposed when the method ends, so the caller cannot use it
            // again after this call.
            using (DirectorySearcher search = forest) {
                search.Filter = filter;
                using (SearchResultCollection found = search.FindAll())
                foreach (SearchResult result in found) {
                    // Stays empty when a result has no distinguishedname property, and then the
                    // empty string becomes its outer key.
                    string objectDn = "";
                    Dictionary<string, List<object>> item = new Dictionary<string, List<object>>();
                    if (result.Properties.PropertyNames != null) {
                        foreach (object propName in result.Properties.PropertyNames) {
                            List<object> values = new List<object>();
                            foreach (object propValue in result.Properties[propName.ToString()]) {
                                if(string.Equals((string)propName,"distinguishedname", StringComparison.OrdinalIgnoreCase)){
                                    objectDn = propValue.ToString();
                                }
                                values.Add(propValue);
                            }
                            item.Add(propName.ToString(), values);
                        }
                        // Dictionary.Add throws ArgumentException on a repeated key, for example a
                        // second result with the same distinguished name or with none.
                        results.Add(objectDn, item);
                    }
                }
            }
            return results;

        }
    }
}
