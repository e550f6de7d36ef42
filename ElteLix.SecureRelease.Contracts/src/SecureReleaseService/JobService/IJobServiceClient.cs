/*
 * Client view of the job service that combines the synchronous and asynchronous operation
 * interfaces with IDisposable and exposes a PrintJobReleaseStarting event.
 */
using System;
using ElteLix.Communications.Contracts;
using Autofac;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobServiceClient : IJobServiceAsync, ISecureReleaseDataContractJobOperationsAsync, IJobService, ISecureReleaseDataContractJobOperations, IServiceVersionInformation, IDisposable
    {
        event EventHandler<PrintJobReleaseStatusEventArgs> PrintJobReleaseStarting;
    }
}
