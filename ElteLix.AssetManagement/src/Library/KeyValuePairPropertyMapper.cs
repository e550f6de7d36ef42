/*
 * Builds a TMapObject from key/value pairs through a fluent list of rules added by MapProperty and
 * the MapProperties overloads. Each rule pairs a key predicate with a mapping step. Map runs the
 * rules in the order they were added and hands each rule the pairs its predicate selects. It
 * removes the keys that rule reports as consumed before the next rule looks. A nested mapper can
 * fill a sub-object from the selected pairs and report its own consumed keys upward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library
{
    public class KeyValuePairPropertyMapper<TKey, TValue, TMapObject>
    {
        /// <summary>
        /// Order matters, because keys consumed by an earlier rule are no longer offered to later
        /// ones.
        /// </summary>
        private readonly IList<PropertyMapper> propertyMap = new List<PropertyMapper>();

        /// <summary>
        /// Comparer picks candidate keys, and Map applies them to the target and returns the keys
        /// it actually consumed.
        /// </summary>
        private abstract class PropertyMapper
        {
            public Func<TKey, Boolean> Comparer { get; set; }

            public abstract List<TKey> Map(TMapObject obj, IEnumerable<KeyValuePair<TKey, TValue>> selectedValues);
        }

        private class SingleKeyValuePairPropertyMapper : PropertyMapper
        {
            public Action<TMapObject, TValue> MappingFunction { get; set; }

            public override List<TKey> Map(TMapObject obj, IEnumerable<KeyValuePair<TKey, TValue>> selectedValues)
            {
                List<TKey> mappedKeys = new List<TKey>();
                // Applies only when exactly one pair was selected. With two or more matches
                // nothing is set and no key is consumed, so those pairs stay available to later
                // rules.
                if (selectedValues.Count() == 1)
                {
                    KeyValuePair<TKey, TValue> kvp = selectedValues.Single();
                    MappingFunction(obj, kvp.Value);
                    mappedKeys.Add(kvp.Key);
                }

                return mappedKeys;
            }
        }

        private class MultipleKeyValuePairPropertyMapper : PropertyMapper
        {
            public Func<TMapObject, IEnumerable<KeyValuePair<TKey, TValue>>, List<TKey>> MappingFunction { get; set; }

            public override List<TKey> Map(TMapObject obj, IEnumerable<KeyValuePair<TKey, TValue>> selectedValues)
            {
                return MappingFunction(obj, selectedValues);
            }
        }

        public KeyValuePairPropertyMapper<TKey, TValue, TMapObject> MapProperty(Func<TKey, Boolean> comparer, Action<TMapObject, TValue> mappingFunction)
        {
            this.propertyMap.Add(new SingleKeyValuePairPropertyMapper
                                     {
                                         Comparer = comparer,
                                         MappingFunction = mappingFunction
                                     });

            return this;
        }

        public KeyValuePairPropertyMapper<TKey, TValue, TMapObject> MapProperties(Func<TKey, Boolean> comparer, Action<TMapObject, IEnumerable<KeyValuePair<TKey, TValue>>> mappingFunction)
        {
            this.propertyMap.Add(new MultipleKeyValuePairPropertyMapper
                                     {
                                         Comparer = comparer,
                                         MappingFunction = (mo, values) =>
                                                               {
                                                                   // The wrapper reports every selected key as
                                                                   // consumed, whether or not the action used it.
                                                                   mappingFunction(mo, values);
                                                                   return values.Select(value => value.Key).ToList();
                                                               }
                                     });

            return this;
        }

        public KeyValuePairPropertyMapper<TKey, TValue, TMapObject> MapProperties<TMapSubObject>(
            Func<TKey, Boolean> comparer,
            KeyValuePairPropertyMapper<TKey, TValue, TMapSubObject> subMapper,
            Action<TMapObject, TMapSubObject> subObjectSetter)
        {
            this.propertyMap.Add(new MultipleKeyValuePairPropertyMapper
                                     {
                                         Comparer = comparer,
                                         MappingFunction =
                                             (mo, values) =>
                                                 {
                                                     List<TKey> mappedKeys;
                                                     // The sub-mapper creates a fresh sub-object and maps
                                                     // the selected pairs onto it. Only the keys its own
                                                     // rules consumed are reported upward. The setter
                                                     // still receives the sub-object when none of its
                                                     // rules matched.
                                                     subObjectSetter(mo, subMapper.Map(values, out mappedKeys));
                                                     return mappedKeys;
                                                 }
                                     }
                );
            return this;
        }

        public TMapObject Map(IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs)
        {
            List<TKey> mappedKeys;
            return Map(keyValuePairs, out mappedKeys);
        }

        private TMapObject Map(IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs, out List<TKey> mappedKeys)
        {
            // Activator.CreateInstance needs a public parameterless constructor on TMapObject and
            // throws without one.
            TMapObject toBeMapped = Activator.CreateInstance<TMapObject>();
            return Map(toBeMapped, keyValuePairs, out mappedKeys);
        }

        public TMapObject Map(TMapObject obj, IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs)
        {
            List<TKey> mappedKeys;
            return Map(obj, keyValuePairs, out mappedKeys);
        }

        /// <summary>
        /// Maps the key value pairs onto the mapping object.
        /// </summary>
        /// <param name="obj">The object to populate</param>
        /// <param name="keyValuePairs">The values to populate the object with</param>
        /// <param name="mappedKeys">The keys of all the values included in the object</param>
        /// <returns>The original <paramref name="obj" /> with values extracted from the <paramref name="keyValuePairs" /></returns>
        private TMapObject Map(TMapObject obj, IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs, out List<TKey> mappedKeys)
        {
            // Example: rule A takes key "x" singly and rule B takes keys starting with "y". Given
            // {x:1, y1:2, y2:3}, A sets from x:1 and consumes x. B then receives y1 and y2 and
            // consumes both. The consumed keys are [x, y1, y2].
            List<TKey> allMappedKeys = new List<TKey>();

            IEnumerable<KeyValuePair<TKey, TValue>> values = keyValuePairs;

            this.propertyMap.ForEach((mapProperty) =>
                                    {
                                        // Where is lazy, so the predicate and the earlier
                                        // exclusion filters run again each time the sequence is
                                        // counted or enumerated.
                                        IEnumerable<KeyValuePair<TKey, TValue>> selectedKeyValuePairs =
                                            values.Where(kvp => mapProperty.Comparer(kvp.Key));

                                        // Rules with no matching pair are skipped, so mapping
                                        // steps never receive an empty sequence.
                                        if (selectedKeyValuePairs.Count() >= 1)
                                        {
                                            List<TKey> subMappedKeys = mapProperty.Map(obj, selectedKeyValuePairs);
                                            allMappedKeys.AddRange(subMappedKeys);

                                            // Pairs are dropped by key equality, so every
                                            // duplicate of a consumed key is removed along with
                                            // it.
                                            values = values.Where(value => !subMappedKeys.Contains(value.Key));
                                        }
                                    });

            mappedKeys = allMappedKeys;
            return obj;
        }
    }
}
