/*
 * Event data that carries one printer name, set at construction and exposed read-only.
 */
using System;

namespace ElteLix.PrintAgent.PrintTracker
{
    class QueueMonitorEventArgs : EventArgs
    {
        public QueueMonitorEventArgs(string printerName)
        {
            this.printerName = printerName;
        }

        public string PrinterName
        {
            get
            {
                return printerName;
            }
        }

        string printerName;
    }
}
