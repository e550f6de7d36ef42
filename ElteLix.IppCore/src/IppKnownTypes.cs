/*
 * Maps IPP attribute names to the CLR types used for their values, covering job template
 * attributes together with their -default and -supported forms. The dictionary is built once when
 * the type is first used and is visible only inside this assembly.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.IppCore
{
    internal static class IppKnownTypes
    {
        /// <summary>
        /// Uses the default string comparer, so keys match only with exact case. Most -supported
        /// entries are arrays, but copies-supported is a single RangeOfIntegers and
        /// page-ranges-supported a bool, so a caller cannot infer the shape from the name suffix
        /// alone.
        /// </summary>
        public static readonly Dictionary<string, Type> Map = new Dictionary<string, Type>
        {
            { "job-priority", typeof(int) },
            { "job-priority-default", typeof(int) },
            { "job-priority-supported", typeof(int) },
            { "job-hold-until", typeof(string) },
            { "job-hold-until-default", typeof(string) },
            { "job-hold-until-supported", typeof(string[]) },
            { "job-sheets", typeof(string) },
            { "job-sheets-default", typeof(string) },
            { "job-sheets-supported", typeof(string[]) },

            { "multiple-document-handling", typeof(MultipleDocumentHandlingKeyword) },
            { "multiple-document-handling-default", typeof(MultipleDocumentHandlingKeyword) },
            { "multiple-document-handling-supported", typeof(MultipleDocumentHandlingKeyword[]) },

            { "copies", typeof(int) },
            { "copies-default", typeof(int) },
            { "copies-supported", typeof(RangeOfIntegers) },

            { "finishings", typeof(Finishings[]) },
            { "finishings-default", typeof(Finishings[]) },
            { "finishings-supported", typeof(Finishings[]) },

            { "page-ranges", typeof(RangeOfIntegers[]) },
            { "page-ranges-supported", typeof(bool) },

            { "sides", typeof(SidesKeyword) },
            { "sides-default", typeof(SidesKeyword) },
            { "sides-supported", typeof(SidesKeyword[]) },

            { "number-up", typeof(int) },
            { "number-up-default", typeof(int) },
            { "number-up-supported", typeof(object) }, // int or rangeOfInteger,

            { "orientation-requested", typeof(OrientationRequested) },
            { "orientation-requested-default", typeof(OrientationRequested) },
            { "orientation-requested-supported", typeof(OrientationRequested[]) },

            { "media", typeof(string) },
            { "media-default", typeof(string) },
            { "media-supported", typeof(string[]) },
            { "media-ready", typeof(string[]) },

            { "printer-resolution", typeof(Resolution) },
            { "printer-resolution-default", typeof(Resolution) },
            { "printer-resolution-supported", typeof(Resolution[]) },

            { "print-quality", typeof(PrintQuality) },
            { "print-quality-default", typeof(PrintQuality) },
            { "print-quality-supported", typeof(PrintQuality[]) },
        };
    }
}
