/*
 * Event data that carries one MappedDataEntry to handlers.
 */
namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;

    public class MappedDataEntrySelectedEventArgs : EventArgs
    {
        public MappedDataEntry MappedDataEntry { get; set; }
    }
}
