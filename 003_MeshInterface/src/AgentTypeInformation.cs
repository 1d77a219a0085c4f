/*
 * Turns a numeric agent type code into a display name, using the fixed table below and falling
 * back to a generated label for any code the table lacks.
 */
using System;
using System.Collections.Generic;

namespace MeshInterface
{
    public class AgentTypeInformation
    {
        public enum AgentArchType : int
        {
            Generic = 0,
            ConsoleWin32 = 1,
            ConsoleWin64 = 2,
            ServiceWin32 = 3,
            ServiceWin64 = 4
        }

        private static readonly Dictionary<int, string> Values = new Dictionary<int, string>()
        {
            {(int)AgentArchType.Generic, "Generic" },
            {(int)AgentArchType.ConsoleWin32, "Win32-Console" },
            {(int)AgentArchType.ConsoleWin64, "Win64-Console" },
            {(int)AgentArchType.ServiceWin32, "Win32-Service" },
            {(int)AgentArchType.ServiceWin64, "Win64-Service" }
        };

        /// <summary>
        /// Lookup never throws: for example 4 gives "Win64-Service", while 9 gives "Unknown #9" and
        /// -1 gives "Unknown #-1".
        /// </summary>
        public static string GetAgentTypeName(int agentType)
        {
            return Values.TryGetValue(agentType, out var agentTypeName) 
                ? agentTypeName 
                : $"Unknown #{agentType}";
        }
    }
}
