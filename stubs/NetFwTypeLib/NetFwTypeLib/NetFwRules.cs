// Stand-in for the rule collection of NetFwTypeLib.INetFwPolicy2 (Windows Firewall COM). There is no
// Windows Firewall here: the rules are kept in a text file, one rule a line, read when the policy is
// made and written back on every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace NetFwTypeLib
{
    /// <summary>The firewall rules, in the order added.</summary>
    public class NetFwRules : INetFwRules
    {
        private readonly string _path;
        private readonly List<INetFwRule> _rules = new List<INetFwRule>();

        internal NetFwRules(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split('\t');
                if (fields.Length != 8) continue;
                _rules.Add(new NetFwRule
                {
                    Name = fields[0],
                    Protocol = int.Parse(fields[1]),
                    LocalPorts = fields[2],
                    Direction = (NET_FW_RULE_DIRECTION_)int.Parse(fields[3]),
                    Action = (NET_FW_ACTION_)int.Parse(fields[4]),
                    Enabled = fields[5] == "1",
                    InterfaceTypes = fields[6],
                    Description = fields[7]
                });
            }
        }

        public void Add(INetFwRule rule)
        {
            _rules.Add(rule);
            Save();
        }

        /// <summary>Removes every rule of that name, as the firewall does; an unknown name is no error.</summary>
        public void Remove(string Name)
        {
            if (_rules.RemoveAll(rule => string.Equals(rule.Name, Name, StringComparison.OrdinalIgnoreCase)) > 0) Save();
        }

        public IEnumerator GetEnumerator()
        {
            return _rules.ToArray().GetEnumerator();
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (INetFwRule rule in _rules)
            {
                lines.Add(string.Join("\t", rule.Name, rule.Protocol, rule.LocalPorts, (int)rule.Direction, (int)rule.Action, rule.Enabled ? "1" : "0", rule.InterfaceTypes, rule.Description));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}
