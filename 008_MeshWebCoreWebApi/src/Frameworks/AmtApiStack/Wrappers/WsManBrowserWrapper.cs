using Intel.Manageability.WSManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    public class WsManBrowserWrapper : IWsManBrowserWrapper
    {
        /// <summary>
        /// Get the data for a class
        /// </summary>
        /// <param name="className"></param>
        /// <param name="wsManClient"></param>
        /// <returns></returns>
        public List<List<KeyValuePair<string, string>>> GetWsManClassData(string className, IWSManClient wsManClient)
        {
            // className must name a type in Intel.Manageability.Cim.Typed within the assembly
            // called "Intel.Manageability". That type must have a public static
            // Enumerate(IWSManClient) method.
            var fullClassName = $"Intel.Manageability.Cim.Typed.{className}, Intel.Manageability";
            var classType = Type.GetType(fullClassName);

            //Call Enumerate to get the values
            var enumerationResponse = (IList)classType.GetMethod("Enumerate", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(IWSManClient) }, null).Invoke(null, new Object[] { wsManClient });

            var allKeyValuePairs = new List<List<KeyValuePair<string, string>>>();
            foreach (var instance in enumerationResponse)
            {
                // Each instance that has a Properties property adds one inner list. An instance
                // without it adds nothing, and a value of another type is added as null.
                foreach (var property in instance.GetType().GetProperties())
                {
                    if (property.Name == "Properties")
                    {
                        allKeyValuePairs.Add(property.GetValue(instance, null) as List<KeyValuePair<string, string>>);
                    }
                }
            }
            return allKeyValuePairs;
        }
    }
}
