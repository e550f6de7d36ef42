/*
 * Builds an error LocalizedMessage whose user text and admin text are always formatted in English,
 * whatever DefaultLanguage is set to.
 */
using System.Collections.Generic;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Localization
{
    public class LocalizedMessages
    {
        public static LocalizedMessage Error(string code, Dictionary<string, string> parameters, MessageEntry userMessage, MessageEntry adminMessage, string developerMessage)
        {
            // The same parameters fill placeholders in both texts and are also stored unchanged.
            return new LocalizedMessage
            {
                Context = "GarnoDorErrors",
                Code = code,
                Parameters = parameters,
                UserMessage = LocalizationManager.Default.FormatMessage(userMessage.Key, "en", parameters),
                AdminMessage = LocalizationManager.Default.FormatMessage(adminMessage.Key, "en", parameters),
                DeveloperMessage = developerMessage,
            };
        }
    }
}
