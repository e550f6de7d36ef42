/*
 * Declares IPP encoding metadata for a property: tag, alternative tag, string length, enum type,
 * one-set-of flag and requirement level.
 */
using System;

namespace ElteLix.IppCore
{
    [AttributeUsage(AttributeTargets.Property)]
    public class IppAttributeAttribute : Attribute
    {
        public IppAttributeTag Type { get; set; }
        public IppAttributeTag AlternativeType { get; set; }
        public int StringLength { get; set; }
        public Type EnumType { get; set; }
        public bool IsOneSetOf { get; set; }
        public RequiredByIpp RequiredBy { get; set; }
    }
}
