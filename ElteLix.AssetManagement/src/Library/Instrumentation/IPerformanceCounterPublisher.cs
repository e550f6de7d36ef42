/*
 * Contract for a disposable publisher with a category name, help text and a multi-instance flag;
 * values are reported and summarised per optional instance name.
 */
using System;

namespace ElteLix.AssetManagement.Library.Instrumentation
{
    public interface IPerformanceCounterPublisher : IDisposable
    {
        string CategoryName { get; }
        string CategoryHelp { get; }

        bool MultiInstance { get; }
        void Publish();
        void UnPublish();
        void Report(string eventSource, long value, string instanceName = null, object extraTag = null);
        string GetSummary(string instanceName);
    }
}
