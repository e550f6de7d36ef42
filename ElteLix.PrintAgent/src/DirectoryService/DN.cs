// DN, RDN and RDNComponent, the parsed distinguished name that RDNList/RDNComponentList (RDN.cs) hold.
using System;
using System.Collections.Generic;
using System.Text;

namespace ElteLix.PrintAgent.DirectoryService
{
    /// <summary>
    /// A distinguished name ("CN=Bob,OU=Sales,DC=corp,DC=com") split into its RDNs, first RDN first.
    /// Two DNs are equal when their RDNs are equal, ignoring case and blanks around separators.
    /// </summary>
    public class DN
    {
        private readonly RDN[] rdns;

        public DN(string dn)
        {
            var list = new List<RDN>();
            foreach (string part in Split(dn ?? string.Empty, ','))
            {
                if (part.Trim().Length > 0)
                    list.Add(new RDN(part));
            }
            rdns = list.ToArray();
        }

        private DN(RDN[] rdns)
        {
            this.rdns = rdns;
        }

        public RDNList RDNs
        {
            get { return new RDNList(rdns); }
        }

        /// <summary>
        /// The DN without its first RDN; a DN with no RDNs when this one has none or one.
        /// </summary>
        public DN Parent
        {
            get
            {
                RDN[] parent = new RDN[Math.Max(0, rdns.Length - 1)];
                Array.Copy(rdns, rdns.Length - parent.Length, parent, 0, parent.Length);
                return new DN(parent);
            }
        }

        public override string ToString()
        {
            return string.Join(",", Array.ConvertAll(rdns, r => r.ToString()));
        }

        public override bool Equals(object obj)
        {
            return obj is DN other && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        }

        /// <summary>
        /// Splits at the separator where it is neither escaped with a backslash nor inside quotes.
        /// </summary>
        internal static IEnumerable<string> Split(string value, char separator)
        {
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    current.Append(c).Append(value[++i]);
                    continue;
                }
                if (c == '"')
                    quoted = !quoted;
                if (c == separator && !quoted)
                {
                    yield return current.ToString();
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            yield return current.ToString();
        }
    }

    /// <summary>
    /// One RDN of a DN, e.g. "OU=Sales" or the multi-valued "CN=Bob+UID=bob".
    /// </summary>
    public class RDN
    {
        private readonly RDNComponent[] components;

        public RDN(string rdn)
        {
            var list = new List<RDNComponent>();
            foreach (string part in DN.Split(rdn, '+'))
                list.Add(new RDNComponent(part));
            components = list.ToArray();
        }

        public RDNComponentList Components
        {
            get { return new RDNComponentList(components); }
        }

        public override string ToString()
        {
            return string.Join("+", Array.ConvertAll(components, c => c.ToString()));
        }
    }

    /// <summary>
    /// One "type=value" pair of an RDN; the value is kept as written (escapes included).
    /// </summary>
    public class RDNComponent
    {
        public RDNComponent(string component)
        {
            int equals = component.IndexOf('=');
            ComponentType = (equals < 0 ? string.Empty : component.Substring(0, equals)).Trim();
            ComponentValue = component.Substring(equals + 1).Trim();
        }

        public string ComponentType { get; }

        public string ComponentValue { get; }

        public override string ToString()
        {
            return ComponentType.Length == 0 ? ComponentValue : ComponentType + "=" + ComponentValue;
        }
    }
}
