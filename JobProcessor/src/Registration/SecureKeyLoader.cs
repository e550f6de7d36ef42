using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Registration
{
    /// <summary>
    /// At start, loads the agent identity and stamps this machine's agent id into the saved secure-pull-print key, so the
    /// spooler service reads the same id the agent reports.
    /// </summary>
    internal static class SecureKeyLoader
    {
        public static void LoadAndSaveMachineIdToSecurKey()
        {
            // Loading the agent identity also registers the agent from InstallConfig.ini on first start.
            var agentIdentity = AgentIdentity.Current;
            var identity = new SecurePullPrintIdentity();
            if (agentIdentity == null || !identity.LoadLocalEncryptedSecureKey() || identity.SecureKey == null)
            {
                return;
            }

            var machineId = agentIdentity.AgentId;
            if (identity.SecureKey.MachineId != machineId)
            {
                identity.SecureKey.MachineId = machineId;
                identity.SaveLocalEncryptedSecureKey();
                Logger.Log("[SecureKeyLoader] Machine id {0} saved to the secure key", machineId);
            }
        }
    }
}
