// Stand-in for NetFwTypeLib, the Windows Firewall COM interop library, which exists only on
// Windows. The firewall is a host service: this keeps the rules for the process and prints each
// rule added. Only the types and members FirewallPermission calls are here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace NetFwTypeLib
{
    /// <summary>
    /// Types for building, listing and adding allow or block rules, mirroring the firewall COM
    /// interfaces.
    /// </summary>
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string ApplicationName { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    public class NetFwRuleClass : INetFwRule
    {
        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public NET_FW_ACTION_ Action { get; set; }
        public NET_FW_RULE_DIRECTION_ Direction { get; set; }
        public bool Enabled { get; set; }
    }

    public class NetFwPolicy2Class : INetFwPolicy2
    {
        private static readonly ProcessRules rules = new ProcessRules();

        public INetFwRules Rules
        {
            get { return rules; }
        }

        private class ProcessRules : INetFwRules
        {
            private readonly List<INetFwRule> list = new List<INetFwRule>();

            /// <summary>
            /// Unlike the Windows Firewall, which refuses without administrator rights and stores
            /// the rule in system policy, this never throws and forgets the rule when the process
            /// exits.
            /// </summary>
            public void Add(INetFwRule rule)
            {
                lock (list)
                {
                    list.Add(rule);
                }
                Console.WriteLine("Firewall stand-in: rule added: " + rule.Name + ", " + rule.Direction + ", " +
                    rule.Action + ", enabled " + rule.Enabled + ", " + rule.ApplicationName);
            }

            public IEnumerator GetEnumerator()
            {
                lock (list)
                {
                    return list.ToArray().GetEnumerator();
                }
            }
        }
    }
}
