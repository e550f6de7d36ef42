/*
 * A node in a directory tree built from LDAP data: a path, a display name, a parsed DN, child
 * nodes and a case-insensitive map of attribute name to string value. Four constructors build it
 * from a raw string, from a DN plus path, from a SearchResult, or from a DirectoryEntry with a
 * chosen property list. Each constructor ends by deriving NodeType from the user flags, the name
 * prefix and objectclass. For full user records, empty attributes are dropped and every property
 * the field extractor lists is added with an empty value. Two static helpers split an LDAP URL
 * into its server part and its DN part.
 */
namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;
    using System.DirectoryServices;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using ElteLix.Library;
    using PrintAgent.DirectoryService;

    [DebuggerDisplay("Path={Path}")]
    public class PathNode
    {
        /// <summary>
        /// Chained by every other constructor, so Nodes and Properties always exist; keys ignore
        /// case, so "distinguishedName" and "distinguishedname" are one entry.
        /// </summary>
        public PathNode()
        {
            this.Nodes = new List<PathNode>();
            this.Properties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        }

        public PathNode(string entry, AdSettings adSettings, bool isUser, bool containsUser):
            this()
        {
            // The same raw string serves as DN source, path and display name.
            this.Dn = new DN(entry);
            this.Path = entry;
            this.Name = entry;
            this.IsUser = isUser;
            this.ContainsUser = containsUser;
            this.GetNodeType();
        }

        public PathNode(DN entry, string fullpath, AdSettings adSettings, bool isUser, bool containsUser) :
            this()
        {
            this.Dn = entry;
            this.Path = fullpath;
            // Name is the first entry of the DN's RDN list rather than the full path.
            this.Name = this.Dn.RDNs[0].ToString();
            this.IsUser = isUser;
            this.ContainsUser = containsUser;
            this.GetNodeType();
        }

        public PathNode(SearchResult entry, AdSettings adSettings, bool isUser, bool containsUser, bool isFullRecord = false) :
            this()
        {
            this.Path = entry.Path;
            this.PopulateProperties(entry.Properties);
            if (this.Properties.ContainsKey("distinguishedname"))
            {
                this.Dn = new DN(this.Properties["distinguishedname"]);
            }
            else
            {
                this.Dn = new DN(PathNode.ExtractFullPathDn(this.Path));
            }

            // Both operands are plain bools, so & gives the same result as &&; only full user
            // records get property padding.
            if (isUser & isFullRecord)
            {
                this.AddMissingProperties(adSettings);
            }

            // Name and the flags are set before GetNodeType, which reads Name, IsUser,
            // ContainsUser and Properties, so this order must be kept.
            this.Name =  this.Dn.RDNs[0].ToString();
            this.IsUser = isUser;
            this.ContainsUser = containsUser;
            this.GetNodeType();
        }

        public PathNode(DirectoryEntry entry, string path, List<string> properties, AdSettings adSettings, bool isUser, bool containsUser, bool usePathAsName = false, bool isFullRecord = false):
            this()
        {
            this.Path = path;
            this.PopulateProperties(entry, properties);
            if (this.Properties.ContainsKey("distinguishedname"))
            {
                this.Dn = new DN(this.Properties["distinguishedname"]);
            }
            else
            {
                this.Dn = new DN(PathNode.ExtractFullPathDn(this.Path));
            }

            if (isUser & isFullRecord)
            {
                this.AddMissingProperties(adSettings);
            }

            // With usePathAsName an "LDAP:" path becomes the name, which GetNodeType then
            // classifies as Server.
            this.Name = usePathAsName ? this.Path : this.Dn.RDNs[0].ToString();
            this.IsUser = isUser;
            this.ContainsUser = containsUser;
            // Only this constructor records IsFullRecord; the others leave it false.
            this.IsFullRecord = isFullRecord;
            this.GetNodeType();
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
        public DN Dn { get; private set; }
        /// <summary>
        /// Depends on Dn, which the parameterless constructor leaves null.
        /// </summary>
        public DN ParentDn 
        { 
            get { return this.Dn.Parent; } 
        }
        public PathNodeType NodeType { get; private set; }
        public bool IsUser { get; set; }
        public bool IsFullRecord { get; set; }
        public bool ContainsUser { get; set; }

        public List<PathNode> Nodes { get; private set; }
        public Dictionary<string, string> Properties { get; private set; }

        #region helper method to populate entry properties into the data structures on this node

        /// <summary>
        /// Each attribute's values are joined with commas, for example "top,person"; an exception
        /// ends the loop but keeps the attributes already read.
        /// </summary>
        private void PopulateProperties(ResultPropertyCollection properties)
        {
            try
            {
                foreach (System.Collections.DictionaryEntry p in properties)
                {
                    // An attribute with a non-string key is logged and left out.
                    if (!(p.Key is string))
                    {
                        Log.ReportError("[PathNode.PopulateProperties] Expected string for property key");
                    }
                    else
                    {
                        if (p.Value is string)
                        {
                            this.Properties[p.Key as string] = p.Value as string;
                        }

                        if (p.Value is ResultPropertyValueCollection)
                        {
                            System.Text.StringBuilder sb = new System.Text.StringBuilder();
                            foreach (var v in p.Value as ResultPropertyValueCollection)
                            {
                                if (sb.Length > 0)
                                {
                                    sb.Append(",");
                                }

                                // Binary values become uppercase hex pairs with no separator, so
                                // bytes 0x0A,0xFF give "0AFF".
                                if (v is byte[])
                                {
                                    System.Text.StringBuilder binarysb = new System.Text.StringBuilder();
                                    foreach (var b in v as byte[])
                                    {
                                        binarysb.AppendFormat("{0}", b.ToString("X2"));
                                    }

                                    sb.Append(binarysb);
                                }
                                else
                                {
                                    sb.Append(v);
                                }
                            }

                            this.Properties[p.Key as string] = sb.ToString();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.ReportError("[PathNode.PopulateProperties] Exception caught - {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads only the named properties; a property whose value is null or of another type gets
        /// no entry, and an exception on one property ends the loop.
        /// </summary>
        private void PopulateProperties(DirectoryEntry entry, List<string> properties)
        {
            try
            {
                foreach (string p in properties)
                {
                    var prop = entry.Properties[p];
                    if (prop.Value is string)
                    {
                        this.Properties[p] = prop.Value as string;
                    }
                    else if (prop.Value is int)
                    {
                        this.Properties[p] = prop.Value.ToString();
                    }
                    else if (prop.Value is Array)
                    {
                        if (prop.OfType<string>().Any())
                        {
                            this.Properties[p] = string.Join(",", prop.OfType<string>().ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ReportError("[PathNode.PopulateProperties] Exception caught - {0}", ex.Message);
            }
        }

        private void AddMissingProperties(AdSettings adSettings)
        {
            try
            {
                // ToList copies the empty-valued entries first, because the dictionary cannot be
                // changed while it is being enumerated.
                foreach (var p in this.Properties.Where(p => p.Value == string.Empty).ToList())
                {
                    this.Properties.Remove(p.Key);
                }


                // Every property the extractor lists that is still absent is added with an empty
                // value, so the node exposes the full set of mapped properties.
                foreach (var p in new ActiveDirectoryFieldExtractor(adSettings.Settings).ListAllFieldProperties().Where(property => !this.Properties.ContainsKey(property)))
                {
                    this.Properties.Add(p, string.Empty);
                }
            }
            catch (Exception ex)
            {
                Log.ReportError("[PathNode.PopulateProperties] Exception caught - {0}", ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// First match wins, in this order: user, contains-user, a name starting "LDAP:" or "DC="
        /// as Server, "OU=" as FolderOpen, objectclass containing "computer" as Computer, otherwise
        /// FolderOpen; so a node with ContainsUser named "OU=Sales" becomes UserGroup.
        /// </summary>
        private void GetNodeType()
        {
            if (IsUser)
            {
                this.NodeType = PathNodeType.User;
                return;
            }

            if (this.ContainsUser)
            {
                this.NodeType = PathNodeType.UserGroup;
                return;
            }

            if (this.Name.StartsWith("LDAP:", StringComparison.OrdinalIgnoreCase))
            {
                this.NodeType = PathNodeType.Server;
                return;
            }

            if (this.Name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
            {
                this.NodeType = PathNodeType.Server;
                return;  
            }

            if (this.Name.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            {
                this.NodeType = PathNodeType.FolderOpen;
                return;
            }

            if (this.Properties.ContainsKey("objectclass"))
            {
                // objectclass is a comma-joined list, so a substring test finds "computer"
                // anywhere in it.
                if (this.Properties["objectclass"].ToLower().Contains("computer"))
                {
                    this.NodeType = PathNodeType.Computer;
                    return;
                }

                this.NodeType = PathNodeType.FolderOpen;
                return;
            }

            this.NodeType = PathNodeType.FolderOpen;
        }

        public static string ExtractFullPathDn(string ldapFullPath)
        {
            if (ldapFullPath.StartsWith("LDAP:", StringComparison.InvariantCultureIgnoreCase))
            {
                return ldapFullPath.Substring(ldapFullPath.IndexOf('/', "ldap://".Length) + 1).TrimStart('/');
            }

            return ldapFullPath;
        }

        /// <summary>
        /// It is very important that we have a robust mechanism on how to extract the Ldap Path from the active directory path. This ensure that the request to locate the
        /// sources will be conducted at the right directory reference.
        /// </summary>
        /// <param name="ldapFullPath">A sample ldap path to be extracted</param>
        /// <returns>The server component of the Ldap Path</returns>
        public static string ExtractBaseLdapPath(string ldapFullPath)
        {
            // we will use this to provide a safe extraction of the base ldap path by suffixing it with the slash
            ldapFullPath = ldapFullPath + "/";
            // The appended '/' guarantees a slash after the host, so IndexOf always finds one.
            if (ldapFullPath.StartsWith("LDAP:", StringComparison.InvariantCultureIgnoreCase))
            {
                string retval = ldapFullPath.Substring(0, ldapFullPath.IndexOf('/', "ldap://".Length) + 1).TrimEnd('/');
                int colonPos = retval.IndexOf(':', "ldap://".Length);
                if (colonPos > 0)
                {
                    retval = retval.Substring(0, colonPos);
                }

                return retval;
            }

            // For non-LDAP input this returns the text before the first slash, so "dc1/OU=A" gives
            // "dc1"; without a slash, the appended one makes the whole input the result.
            return ldapFullPath.Substring(0, ldapFullPath.IndexOf('/') + 1).TrimEnd('/');
        }
    }
}
