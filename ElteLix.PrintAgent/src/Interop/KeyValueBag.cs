/*
 * Wraps a dictionary with case-sensitive string keys: reading an absent key throws
 * KeyNotFoundException, and writing adds the key or overwrites its value.
 */
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Utility.Xml;
using System.Collections.Generic;
using System.Linq;
using ElteLix.PrintAgent.Utility.XmlSchema;

namespace ElteLix.PrintAgent.Interop
{
    class KeyValueBag : IKeyValueBag
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();

        public KeyValueBag(){
        }
    
        public object this[string propertyName] {
            get {
                return dictionary[propertyName];
            }
            set {
                dictionary[propertyName] = value;
            }
        }

        public string[] GetKeys() {
            // Returns a copy of the keys, so later changes to the bag leave the array unchanged.
            return dictionary.Keys.ToArray();
        }

        public bool ContainsKey(string key) {
            return dictionary.ContainsKey(key);
        }

        public object GetValue(string key) {
            return dictionary[key];
        }

        public string GetValueAsString(string key) {
            // Throws NullReferenceException when the stored value is null.
            return dictionary[key].ToString();
        }

        public void SetStringValue(string key, string value) {
            dictionary[key] = value;
        }
    }
}
