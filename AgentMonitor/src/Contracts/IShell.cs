/*
 * Disposable, change-notifying shell contract that offers an MPS service restart and says whether
 * one is allowed now.
 */
using System;
using System.ComponentModel;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts
{
    internal interface IShell : INotifyPropertyChanged, IDisposable
    {
        void RestartMPSService();
        bool CanRestartMPSService { get; }

    }
}
