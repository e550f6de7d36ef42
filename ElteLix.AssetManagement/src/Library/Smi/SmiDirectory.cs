/*
 * Keeps one shared directory of loaded MIB modules and a tree of their objects keyed by numeric
 * identifier. Load fills the module list from a folder of XML files, then inserts every object's
 * identifier prefixes as a path from the root. Find then descends that tree arc by arc, while
 * Module and TypeDefinition search the module list. Lookups return nothing useful until Load has
 * run.
 */
namespace ElteLix.AssetManagement.Library.Smi {
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.Collections;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;

    public sealed class SmiDirectory : ISmiObjects {
        // Properties

        public static SmiDirectory Instance { get { return instance; } }
        public ITreeNode<SmiObject> Objects { get { return this.smiObjects; } }

        // IEnumerable<SmiObject>

        IEnumerable<SmiObject> ISmiObjects.SmiObjects {
            get {
                return
                    from smiObject in this.smiObjects.Descendants()
                    select smiObject.Value;
            }
        }

        // Internals

        private SmiDirectory() {
            this.modules = new List<SystemManagementInformation>();
            this.smiObjects = new TreeNode<SmiObject>();
        }

        public void Load (string moduleLocation) {
            Logger.Log("[SmiDirectory] (Load) Loading SMI modules from {0}", moduleLocation);

            var directory = new DirectoryInfo(moduleLocation);

            // Only *.xml files directly in this folder are read; each file has its own try, so a
            // failing file is logged and the rest still load.
            foreach (var file in directory.GetFiles("*.xml"))
            {
                try {
                    SystemManagementInformation module = SystemManagementInformation.Load(file.FullName);
                    
                    // A module that comes back null is skipped rather than added.
                    if (module != null) {
                        this.modules.Add(module);
                    }
                } catch (Exception overallException) {
                    Logger.LogError(overallException, "[SmiDirectory] (Load) Failed to load SMI modules from {0}: {1}", moduleLocation, overallException.Message);
                }
            }

            try {
                this.modules.ForEach(systemManagementInformation => {
                    systemManagementInformation.As<ISmiObjects>().SmiObjects.ForEach(obj => {
                        var smiObject = this.smiObjects;
                        obj.As<ISmiObjects>().SmiObjects.ForEach(o => smiObject = smiObject.AddNode(o));
                    });
                });
            } catch (Exception overallException) {
                // An exception stops organizing here, leaving the tree partly built.
                Logger.LogError(overallException, "[SmiDirectory] (Load) Failed to organize SMI objects");
            }
        }

        public SmiObject Find (ObjectIdentifier objectIdentifier) {
            var treeNode = this.smiObjects;
            SmiObject result = null;

            // skip the _0_1_ beginning of an object's path
            uint[] pathList = objectIdentifier.ToNumerical();
            for (int i = 2; i <= pathList.Length; ++i) {
                treeNode = treeNode.FindNode(new SmiObject(new ObjectIdentifier(pathList.Take(i).ToArray())));

                if (treeNode == null) {
                    break;
                }

                // Keeps the deepest match; the loop breaks at the first missing prefix, so
                // querying 1.3.6.1.2.1.1.1.0 with nodes down to 1.3.6.1.2.1.1.1 returns that
                // node's object.
                result = treeNode.Value ?? result;
            }

            // With no match, a bare object carrying only the queried identifier is returned, so
            // callers never get null.
            return result ?? new SmiObject(objectIdentifier);
        }

        public SystemManagementInformation Module(string moduleName) {
            // Case-insensitive; null when no module has this name.
            return this.modules.FirstOrDefault(smi => string.Compare(smi.Module.Name, moduleName, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        public Typedef TypeDefinition (string typedefName) {
            // Exact, case-sensitive name match; the first loaded module holding the name wins.
            var module = this.modules.FirstOrDefault(smi =>
                smi.Typedefs.FirstOrDefault(typedef =>
                    typedef.Name == typedefName) != null);
            if (module != null) {
                return module.Typedefs.FirstOrDefault(td => td.Name == typedefName);
            }
            
            return null;
        }

        // Fields

        private static SmiDirectory instance = new SmiDirectory();

        private IList<SystemManagementInformation> modules;
        private ITreeNode<SmiObject> smiObjects;
    }
}
