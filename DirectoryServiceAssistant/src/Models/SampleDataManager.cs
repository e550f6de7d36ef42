/*
 * Holds one shared set of sample name/value strings. Assigning SampleData copies the given
 * dictionary, or an empty one for null, and raises SampleDataChanged.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    public class SampleDataManager
    {
        private Dictionary<string, string> sampleData = new Dictionary<string, string>();

        public static readonly SampleDataManager Default = new SampleDataManager();

        public event EventHandler SampleDataChanged;

        public Dictionary<string, string> SampleData
        {
            // Returns the live dictionary, so edits made through it raise no event.
            get { return sampleData; }
            set
            {
                sampleData = new Dictionary<string, string>(value ?? new Dictionary<string, string>());
                EventHandler handler = SampleDataChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
