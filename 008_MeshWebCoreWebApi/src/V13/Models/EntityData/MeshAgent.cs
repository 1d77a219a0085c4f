namespace MeshWebCore.WebApi.V13.Models.EntityData
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Key is the only key, so one row can exist for each agent type. A newer binary for the same
    /// type must update that row. Required rejects only a null AgentBinary, so an empty array still
    /// passes validation.
    /// </summary>
    public class MeshAgent
    {
        // This is a 10 character key representing the agent type and diretory/file to which
        // to save the agent binary. For example: win-x32-64
        [Key]
        [StringLength(10)]
        public string Key { get; set; }

        // This is the base system identifying architecture for the agent.
        public short Architecture { get; set; }

        // The agent version
        public int Version { get; set; }

        // The time the agent was imported to the server.
        public DateTime ImportTime { get; set; }

        // Flags staruct for agents
        public int Flags { get; set; }

        // Whether or not the agent is active and available for distribution.
        public bool Active { get; set; }

        // If set, update all agents, and not just the one that requested it.
        public bool UpdateAll { get; set; }

        // This is the agent binary. It can be big.
        [Required]
        public byte[] AgentBinary { get; set; }

        // This is a comment describing include agent types and options.
        public string Comment { get; set; }
    }
}
