/*
 * Holds one process-wide tree of SMI objects keyed by OID prefix and answers lookups by OID,
 * module name and typedef name. Load must run first: it parses the *.xml files in one directory
 * into modules, then inserts each object's chain of OID prefixes below the root. Find descends
 * that tree to the deepest known object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Lextm.SharpSnmpLib;

using ElteLix.AssetManagement.Library.Collections;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using System;

namespace ElteLix.AssetManagement.Library.Smi {

    public sealed class SmiDirectory : ISmiObjects {
        private IList<SystemManagementInformation> modules;
        private ITreeNode<SmiObject> smiObjects;

        private SmiDirectory() {
            this.modules = new List<SystemManagementInformation>();
            this.smiObjects = new TreeNode<SmiObject>();
        }

        public void Load(string moduleLocation) {
            Logger.Log("[SmiDirectory] (Load) Loading SMI modules from {0}", moduleLocation);
            var match = new DirectoryInfo(moduleLocation);
            // Only the top directory is scanned; a file that fails to parse is logged and skipped,
            // and the rest still load.
            match.GetFiles("*.xml").ForEach(file => {
                try {
                    var module = SystemManagementInformation.Load(file.FullName);

                    if (module != null) {
                        this.modules.Add(module);
                    }
                } catch (Exception e) {
                    Logger.LogError(e, "[SmiDirectory] (Load) Failed to load SMI modules from {0}: {1}", moduleLocation, e.Message);
                }
            });

            try {
                // Every call walks all modules loaded so far, not only the new ones. Any exception
                // ends the whole pass and leaves the tree partly built.
                this.modules.ForEach(systemManagementInformation => {
                    systemManagementInformation.As<ISmiObjects>().SmiObjects.ForEach(obj => {
                        var smiObject = this.smiObjects;
                        obj.As<ISmiObjects>().SmiObjects.ForEach(o => {
                            smiObject = smiObject.AddNode(o);
                        });
                    });
                });
            } catch (Exception e) {
                Logger.LogError(e, "[SmiDirectory] (Load) Failed to organize SMI objects");
            }
        }

        public SmiObject Find(ObjectIdentifier objectIdentifier) {
            ITreeNode<SmiObject> node = this.smiObjects;
            SmiObject result = null;
            var oid = objectIdentifier.ToNumerical();
            // Starts at two arcs because the tree's first level holds two-arc prefixes. It stops
            // at the first missing prefix and keeps the deepest node with a Value: for
            // 1.3.6.1.2.1.1.1.0 with only 1.3.6.1.2.1.1.1 present, that object is returned.
            for (var i = 2; i <= oid.Length; i++) {
                node = node.FindNode(new SmiObject(new ObjectIdentifier(oid.Take(i).ToArray())));
                if (node == null) {
                    break;
                }

                result = node.Value ?? result;
            }

            // An unknown OID, or one shorter than two arcs, gets a bare SmiObject with no Value
            // instead of null.
            return result ?? new SmiObject(objectIdentifier);
        }

        public SystemManagementInformation Module(string moduleName) => this.modules.FirstOrDefault(smi => string.Compare(smi.Module.Name, moduleName, StringComparison.InvariantCultureIgnoreCase) == 0);

        public Typedef TypeDefinition(string typedefName) {
            // Typedef names match case-sensitively, unlike module names; the first module that
            // defines the name wins, and null means none does.
            var match = this.modules.FirstOrDefault(smi => smi.Typedefs.FirstOrDefault(typedef => typedef.Name == typedefName) != null);
            return match?.Typedefs.FirstOrDefault(td => td.Name == typedefName);
        }

        public static SmiDirectory Instance => SmiDirectory.instance;

        public ITreeNode<SmiObject> Objects => this.smiObjects;

        System.Collections.Generic.IEnumerable<SmiObject> ISmiObjects.SmiObjects => this.smiObjects.Descendants().Select(smiObject => smiObject.Value);

        static private SmiDirectory instance = new SmiDirectory();
    }
}
