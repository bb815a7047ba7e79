using System;
using System.Windows.Forms;
using NetFwTypeLib;

namespace AlreTor
{
    /// <summary>
    /// Lets this program through the Windows Firewall with an inbound allow rule, so hives can
    /// reach it. Without administrator rights the refusal is only logged.
    /// </summary>
    public class FirewallPermission
    {
        private const string ruleName = "AlreTor";

        public FirewallPermission()
        {
            try
            {
                INetFwPolicy2 policy = new NetFwPolicy2Class();
                foreach (INetFwRule existing in policy.Rules)
                {
                    if (existing.Name == ruleName)
                    {
                        return;
                    }
                }

                INetFwRule rule = new NetFwRuleClass();
                rule.Name = ruleName;
                rule.ApplicationName = Application.ExecutablePath;
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                rule.Enabled = true;
                policy.Rules.Add(rule);
            }
            catch (Exception ex)
            {
                Logger.logMsg("Firewall rule could not be added: " + ex.Message);
            }
        }
    }
}
