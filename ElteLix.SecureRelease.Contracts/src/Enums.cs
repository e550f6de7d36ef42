/*
 * Enumerations shared by the Secure Release contracts. Members without explicit values are
 * numbered from zero in declaration order, so inserting or reordering members changes the numbers
 * of every member after them.
 */
namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    public enum IdentifierType
    {
        Employee,
        Network,
        Card
    }

    public enum IncludeHeldJobs
    {
        No,
        Yes,
        Only
    }

    /// <summary>
    /// In this file only this enum is a data contract, so its members are serialized by name in the
    /// given namespace rather than by number.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public enum JobActivityState
    {
        [EnumMember]
        NotStarted,
        [EnumMember]
        InProgress,
        [EnumMember]
        Completed,
        [EnumMember]
        Failed,
        [EnumMember]
        Expired,
        [EnumMember]
        Skipped,
        [EnumMember]
        Terminated
    }

    public enum JobOperation
    {
        Add,
        Delete,
        Get,
        List,
        NotifyOperationStatus,
        Release,
        GetInformation,
        Update,
        Cost,
        JobActivityUpdateState,
        Convert,
        ReplaceContents,
        GetJobPreview,
        PdlRender
    }

    public enum JobReleaseMechanism
    {
        Lpr,
        Raw
    }

    /// <summary>
    /// Values combine bitwise, for example Released with Held is 2 | 128 = 130; Created is zero,
    /// the state with no flag set.
    /// </summary>
    [Flags]
    public enum JobStates
    {
        Created      = 0,
        PageCounted  = 1,
        Released     = 2,
        Deleted      = 4,
        Purged       = 8,
        Transferred  = 16,
        Transferring = 32,
        Recorded     = 64,
        Held         = 128,
        Converted    = 256
    }

    public enum NotifiableJobOperation
    {
        Release,
        Convert,
        PdlRender
    }

    /// <summary>
    /// Every failure value lies in 200 to 203, above Succeeded at 100.
    /// </summary>
    public enum OperationStatus
    {
        InProgress          = 1,
        Succeeded           = 100,
        FailedGeneric       = 200,
        FailedNetworkError  = 201,
        FailedBadJobFormat  = 202,
        FailedRenderError   = 203
    }

    public enum WarningCode
    {
        Unknown,
        ServerUncontactable
    }
}
