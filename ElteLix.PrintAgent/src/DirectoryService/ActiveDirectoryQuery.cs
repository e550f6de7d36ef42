/*
 * Finds the Active Directory forests and domains an export should cover and walks the configured
 * LDAP search paths, writing rows to a CsvWriter. FindForests starts from the forest of the
 * computer's own domain and can add forests reached through inbound forest trusts. FindDomains
 * expands each forest into its root domain and the domains reached through inbound trusts,
 * filtering names through the SearchScope Include and Exclude lists. ExportTo opens each search
 * path and its container-like children and hands each entry to SearchDirectoryEntry. It checks the
 * MaxEntriesToExport and MaxEntriesPerDirectory limits against the two counter fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteLix.Library;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using ElteLix.PrintAgent.DirectoryService;

namespace ElteLix.PrintAgent.DirectoryService
{
    public class ActiveDirectoryQuery
    {
        /// <summary>
        /// Budget for the directory currently being walked; numEntriesExported below is the running
        /// total compared against the limits. Both start at 0 and keep their values across ExportTo
        /// calls on the same instance.
        /// </summary>
        private int numEntriesToExport;
        private int numEntriesExported;

        private ActiveDirectorySettings Settings;

        private DateTime runTime = DateTime.UtcNow;

        public ActiveDirectoryQuery(ActiveDirectorySettings settings)
        {
            Settings = settings;
        }
        
        /// <summary>
        /// Paths are processed in SearchPaths order; an exception while opening or walking one path
        /// is logged and the loop moves on to the next path.
        /// </summary>
        private void ExportTo(CsvWriter csvWriter)
        {
            foreach (var searchPath in Settings.LdapConfiguration.SearchPaths)
            {
                try
                {
                    using (var de = new DirectoryEntry(searchPath))
                    {
                        SearchDirectoryEntry(de, csvWriter);
                        // The total limit is tested with ==, right after the path's own entry is
                        // searched, and a match ends the whole export.
                        if (Settings.ExportSettings.MaxEntriesToExport == numEntriesExported)
                        {
                            break;
                        }

                        // Children of this path are skipped when the limit is zero or negative, or
                        // when the current budget already covers it. A configured 0 reaches here
                        // as int.MaxValue, because ReadInternalData replaced it, so the no-limit
                        // case does walk the children.
                        if (Settings.ExportSettings.MaxEntriesToExport <= 0 ||
                            Settings.ExportSettings.MaxEntriesToExport <= numEntriesToExport)
                        {
                            continue;
                        }

                        // With MaxEntriesToExport 10 and 3 already exported the budget is 7; a
                        // MaxEntriesPerDirectory of 4 then shrinks it to 4.
                        numEntriesToExport = Settings.ExportSettings.MaxEntriesToExport - numEntriesExported;
                        // Checkpoint of the total at the start of the current directory, so that
                        // entries written for it are the difference from this value.
                        var currentNumEntriesBeforeNextDirectory = numEntriesExported;
                        
                        if (Settings.ExportSettings.MaxEntriesPerDirectory > 0)
                        {
                            if (Settings.ExportSettings.MaxEntriesPerDirectory < numEntriesToExport)
                            {
                                numEntriesToExport = Settings.ExportSettings.MaxEntriesPerDirectory;
                            }
                        }

                        // Only children whose schema class is container, organizationalUnit,
                        // builtinDomain or domainDNS are searched; other objects are skipped. The
                        // using block disposes each child after it is handled.
                        foreach (DirectoryEntry childEntry in de.Children)
                        using (childEntry)
                        {
                            if (childEntry.SchemaClassName != @"container" &&
                                childEntry.SchemaClassName != @"organizationalUnit" &&
                                childEntry.SchemaClassName != @"builtinDomain" &&
                                childEntry.SchemaClassName != @"domainDNS")
                                continue;

                            if (Settings.ExportSettings.MaxEntriesToExport != numEntriesExported)
                            {
                                SearchDirectoryEntry(childEntry, csvWriter);
                            }

                            // When the children since the checkpoint reach the per-directory
                            // limit, the budget is reset to that limit and the checkpoint moves to
                            // the current total. With a limit of 4, checkpoint 3 and 7 exported,
                            // the next child starts counting from 7.
                            if ((Settings.ExportSettings.MaxEntriesPerDirectory <= 0) ||
                                (Settings.ExportSettings.MaxEntriesPerDirectory >
                                 (numEntriesExported - currentNumEntriesBeforeNextDirectory)))
                            {
                                continue;
                            }

                            numEntriesToExport = Settings.ExportSettings.MaxEntriesPerDirectory;
                            currentNumEntriesBeforeNextDirectory = numEntriesExported;
                        }

                        // Leaves the path loop once the total limit is met; otherwise the
                        // remaining budget is recomputed for the next path.
                        if (Settings.ExportSettings.MaxEntriesToExport == 0 ||
                            Settings.ExportSettings.MaxEntriesToExport == numEntriesExported)
                        {
                            break;
                        }

                        numEntriesToExport = Settings.ExportSettings.MaxEntriesToExport - numEntriesExported;
                    }
                }
                catch (Exception e)
                {
                    Log.ReportException(e);
                }
            }
        }

        /// <summary>
        /// Writes one row made of the lower-cased mapping property names from
        /// Settings.FieldExtractor, one column per mapping in field order.
        /// </summary>
        private void SearchDirectoryEntry(DirectoryEntry directoryEntry, CsvWriter csvWriter)
        {
            var list = Settings.FieldExtractor.ListAllFieldProperties();

            var propertyRow = list.ToArray();
            csvWriter.Write(propertyRow);
        }

        /// <summary>
        /// Include wins: when it holds any names, only those forests are added and Exclude is not
        /// consulted; otherwise a name listed in Exclude is dropped. Names compare exactly and
        /// case-sensitively, so Include ["north"] leaves out a forest named "North". Both arrays
        /// are read through Length and must be non-null.
        /// </summary>
        private static void AddSearchForest(ref List<Forest> foundForests, Forest forest, ActiveDirectorySettings settings)
        {
            if (settings.LdapConfiguration.SearchForests.Include.Length > 0)
            {
                if (settings.LdapConfiguration.SearchForests.Include.All(f => f != forest.Name))
                {
                    return;
                }
            }
            else if (settings.LdapConfiguration.SearchForests.Exclude.Length > 0)
            {
                if (settings.LdapConfiguration.SearchForests.Exclude.Any(f => f == forest.Name))
                {
                    return;
                }
            }

            foundForests.Add(forest);
        }

        /// <summary>
        /// Applies the same Include-before-Exclude rules to domains, using the SearchDomains scope.
        /// </summary>
        private static void AddSearchDomain(ref List<Domain> foundDomains, Domain domain, ActiveDirectorySettings settings)
        {
            if (settings.LdapConfiguration.SearchDomains.Include.Length > 0)
            {
                if(settings.LdapConfiguration.SearchDomains.Include.All(d => d != domain.Name))
                {
                    return;
                }
            }
            else if (settings.LdapConfiguration.SearchDomains.Exclude.Length > 0)
            {
                if(settings.LdapConfiguration.SearchDomains.Exclude.Any(d => d == domain.Name))
                {
                    return;
                }
            }

            foundDomains.Add(domain);
        }

        /// <summary>
        /// Returns an empty list when the computer's domain reports no forest. The computer's own
        /// forest is offered to the filter only when SearchForests.IncludeCurrentUsers is set.
        /// </summary>
        public static List<Forest> FindForests(ActiveDirectorySettings settings)
        {
            var forests = new List<Forest>();
            var thisDomainsForest = Domain.GetComputerDomain().Forest;

            if (thisDomainsForest == null) return forests;
            
            if (settings.LdapConfiguration.SearchForests.IncludeCurrentUsers)
            {
                AddSearchForest(ref forests, thisDomainsForest, settings);
            }

            // Without IncludeTrusted, the result holds at most the current forest.
            if (!settings.LdapConfiguration.SearchForests.IncludeTrusted)
            {
                return forests;
            }

            var thisDomainsForestTrusts = thisDomainsForest.GetAllTrustRelationships();
            // Adds the forest behind each inbound forest-type trust whose target resolves and is
            // not already listed. These are added directly rather than through AddSearchForest, so
            // Include and Exclude do not apply to them. Forest.GetForest runs twice for each
            // admitted trust.
            forests.AddRange(from TrustRelationshipInformation relationship in thisDomainsForestTrusts
                             where relationship.TrustDirection == TrustDirection.Inbound &&
                                   relationship.TrustType == TrustType.Forest &&
                                   Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, relationship.TargetName)) != null &&
                                   forests.All(f => f.Name != relationship.TargetName)
                             select Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, relationship.TargetName)));
            return forests;
        }

        /// <summary>
        /// Each forest contributes its root domain, resolved from RootDomain's name or from the
        /// forest name when RootDomain is null; a domain whose Name is already in the list is not
        /// offered again.
        /// </summary>
        public static List<Domain> FindDomains(IEnumerable<Forest> searchForests, ActiveDirectorySettings settings)
        {
            var domains = new List<Domain>();
            foreach (var forest in searchForests)
            {
                var domainDnsName = forest.Name;
                if(forest.RootDomain != null)
                {
                    domainDnsName = forest.RootDomain.Name;
                }

                var forestRootDomain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainDnsName));
                if(forestRootDomain != null && !domains.Any(d => d.Name == forestRootDomain.Name))
                {
                    AddSearchDomain(ref domains, forestRootDomain, settings);
                }

                // Only inbound trusts of the forest are followed.
                var forestRootDomainTrusts = forest.GetAllTrustRelationships();
                foreach (TrustRelationshipInformation relationship in forestRootDomainTrusts)
                {
                    if(relationship.TrustDirection != TrustDirection.Inbound)
                    {
                        continue;
                    }

                    var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, relationship.TargetName));
                    // For the intra-forest trust types ParentChild, CrossLink and TreeRoot, the
                    // trust is skipped when its target does not resolve or is already listed; the
                    // already-listed check applies only to these three types.
                    if(relationship.TrustDirection != TrustDirection.Inbound || 
                       ((relationship.TrustType == TrustType.ParentChild ||
                         relationship.TrustType == TrustType.CrossLink ||
                         relationship.TrustType == TrustType.TreeRoot) &&
                        (domain == null || domains.Any(d => d.Name == relationship.TargetName))))
                    {
                        continue;
                    }

                    if(domain != null)
                    {
                        AddSearchDomain(ref domains, domain, settings);
                    }

                    // Without SearchDomains.IncludeTrusted, the walk stops after the forest's own
                    // trusts and does not follow the trusts of each found domain.
                    if(!settings.LdapConfiguration.SearchDomains.IncludeTrusted)
                    {
                        continue;
                    }

                    if(domain == null)
                    {
                        continue;
                    }

                    // Goes one level deeper: each inbound intra-forest trust of the found domain
                    // is resolved and added if not already listed. Trusts of those child domains
                    // are not followed.
                    var childDomainTrusts = domain.GetAllTrustRelationships();
                    foreach (TrustRelationshipInformation childRelationship in childDomainTrusts)
                    {
                        if (!(childRelationship.TrustType == TrustType.ParentChild ||
                              childRelationship.TrustType == TrustType.CrossLink ||
                              childRelationship.TrustType == TrustType.TreeRoot) ||
                            childRelationship.TrustDirection != TrustDirection.Inbound ||
                            Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, childRelationship.TargetName)) == null ||
                            domains.Any(d => d.Name == childRelationship.TargetName))
                        {
                            continue;
                        }

                        var childDomain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, childRelationship.TargetName));
                        if(childDomain != null)
                        {
                            AddSearchDomain(ref domains, childDomain, settings);
                        }
                    }
                }
            }

            return domains;
        }
    }
}
