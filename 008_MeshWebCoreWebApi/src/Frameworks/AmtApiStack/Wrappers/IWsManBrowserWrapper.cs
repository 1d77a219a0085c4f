/*
 * Reads a WS-Management class, named by string, as a list of key-value string lists.
 */
using System.Collections.Generic;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers
{
    public interface IWsManBrowserWrapper
    {
        List<List<KeyValuePair<string, string>>> GetWsManClassData(string className, IWSManClient wsManClient);
    }
}
