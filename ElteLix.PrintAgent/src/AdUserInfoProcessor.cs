/*
 * Fills in a user's friendly name and groups from the directory. It loads the agent settings for
 * that user and switches the shared DomainMap to a proxy when a proxy with a server name is
 * configured. It queries the directory only when either field is still null. Any failure is
 * logged, and the user is returned with whatever was filled in before the failure.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.PrintAgent.Contracts;
using System;
using System.Security.Cryptography;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Newtonsoft.Json;

namespace ElteLix.PrintAgent
{
    internal class AdUserInfoProcessor
    {
        public AdUserInfoProcessor() {}

        public static User GetUserInfoFromDirectoryService(User user)
        {
            try
            {
                AgentSettingsResponse settingsResponse = AgentSettings.StaticGetSettings(user);
                AgentSettings settings = settingsResponse.AgentSettings;

                if ((settings.ProxySettings != null)
                    && !string.IsNullOrEmpty(settings.ProxySettings.Server))
                {
                    DomainMap.Default.UseProxy(settings.ProxySettings);
                }

                if ((user.FriendlyName == null) || (user.UserGroups == null))
                {
                    DomainMap.Default.RunQuery((directoryEntry) =>
                    {
                        // User details are read before groups from the same directory entry, and
                        // each call returns the updated user.
                        user = DomainMap.Default.ReadUserInfo(directoryEntry, user);
                        user = DomainMap.Default.ReadGroupInfo(directoryEntry, user);
                    }, settings.IdMappingSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error getting user info(AD) for '{0}'", user.Login);
            }

            return user;
        }
    }
}
