// The halves of the partial classes ActiveDirectoryService, ActiveDirectoryQueryDomain and Group that hold the
// members their other halves call.
using System.Text;

namespace ElteLix.PrintAgent.DirectoryService
{
    public sealed partial class ActiveDirectoryService
    {
        public void Dispose()
        {
            principalContext?.Dispose();
            principalContext = null;
        }

        /// <summary>
        /// Escapes a value for an LDAP filter (see FilterFormatExtensions.EscapeFilterValue).
        /// </summary>
        public static string EscapeValue(string value)
        {
            return FilterFormatExtensions.EscapeFilterValue(value);
        }

        /// <summary>
        /// Escapes the value as EscapeValue does and matches it anywhere in the attribute.
        /// </summary>
        public static string EscapeValueLike(string value)
        {
            return "*" + EscapeValue(value) + "*";
        }
    }

    public partial class ActiveDirectoryQueryDomain
    {
        public string Domain { get; set; }
    }

    public partial class Group
    {
        public string GroupId { get; set; }

        public string DistinguishedName { get; set; }
    }
}

namespace ElteLix.PrintAgent.DirectoryService
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Net.NetworkInformation;
    using ElteLix.PrintAgent.Contracts.AgentSettings;
    using Log = ElteLix.Library.Log;

    /// <summary>
    /// A domain or forest name that ForestSearcher turns into a directory context. Change marks a
    /// name taken from the settings (its lookup may fail and is guarded); the computer's own
    /// domain has Change false.
    /// </summary>
    public class DomainTransform
    {
        public string Name { get; set; }

        public bool Change { get; set; }
    }

    public partial class ActiveDirectorySettings
    {
        /// <summary>
        /// The forests to search: the computer's domain when SearchForests.IncludeCurrentMachines
        /// or IncludeCurrentUsers is set, then each name of SearchForests.Include.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DomainTransform[] DomainTransforms
        {
            get
            {
                var transforms = new List<DomainTransform>();
                var forests = LdapConfiguration?.SearchForests;
                string ownDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (forests != null && (forests.IncludeCurrentMachines || forests.IncludeCurrentUsers) && !string.IsNullOrEmpty(ownDomain))
                    transforms.Add(new DomainTransform { Name = ownDomain, Change = false });
                foreach (string name in forests?.Include ?? new string[0])
                    transforms.Add(new DomainTransform { Name = name, Change = true });
                return transforms.ToArray();
            }
        }

        /// <summary>
        /// The forest context of the first transform, bound with the configured credentials when
        /// a user name is set.
        /// </summary>
        public DirectoryContext DomainContext(DomainTransform[] transforms)
        {
            var authentication = LdapConfiguration?.Authentication;
            string name = transforms.First().Name;
            return string.IsNullOrEmpty(authentication?.UserName)
                ? new DirectoryContext(DirectoryContextType.Forest, name)
                : new DirectoryContext(DirectoryContextType.Forest, name, authentication.UserName, authentication.Password);
        }
    }

    /// <summary>
    /// Assigns the agent's protection types to a protection profile built from the AD settings.
    /// </summary>
    public class InformationProtector
    {
        private readonly InformationProtection profile;

        public InformationProtector(InformationProtection profile)
        {
            this.profile = profile;
        }

        public void ListFields()
        {
            foreach (var field in profile.Fields)
                Log.ReportDebug(5, "[InformationProtector] AD property {0}", field.Field);
        }

        /// <summary>
        /// Each field takes the type the agent settings give a field of that name; others keep theirs.
        /// </summary>
        public void AssignProtectionTypes()
        {
            var known = SettingsManager.Instance.Settings?.InformationProtection?.Fields ?? new ProtectionField[0];
            foreach (var field in profile.Fields)
            {
                var match = known.FirstOrDefault(k => string.Equals(k.Field, field.Field, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    field.Type = match.Type;
            }
        }
    }

    public static class FilterFormatExtensions
    {
        /// <summary>
        /// Fills an LDAP filter format with the values, each escaped as a filter value.
        /// </summary>
        public static string FormatFilter(this string filterFormat, object[] filterValues)
        {
            return string.Format(filterFormat, (filterValues ?? new object[0]).Select(v => (object)EscapeFilterValue(Convert.ToString(v))).ToArray());
        }

        /// <summary>
        /// Escapes a value for an LDAP filter (RFC 4515): \ * ( ) and NUL become \hh.
        /// </summary>
        public static string EscapeFilterValue(string value)
        {
            var escaped = new System.Text.StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                    escaped.AppendFormat("\\{0:x2}", (int)c);
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }
    }
}
