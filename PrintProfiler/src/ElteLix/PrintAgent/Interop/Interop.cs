/*
 * Declares COM interop types for a task controller and the objects it hands out: a device monitor,
 * an event server, a settings object and hosted tasks. Each interface is marked dispatchable, and
 * calls go through it by the DispId numbers shown. Code obtains an ITaskMasterController, which
 * the CoClass attribute binds to TaskMasterControllerClass. From that controller it gets hosted
 * tasks by ProgID, event servers and settings. Each Guid must equal the identifier the COM server
 * registered, or activation and casts fail.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
    [ComImport, Guid("C80C18ED-A60C-429D-AE01-EB26F599993D")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface IDeviceMonitorService
    {
        /// <summary>
        /// Calls are matched to server members by DispId, not by name or declaration order, so
        /// changing a number calls a different member.
        /// </summary>
        [DispId(1)]
        void StartMonitoringJob(string printerName, string jobGuid);
    }

    [ComImport, Guid("321F9658-E10B-40A6-BA49-7AA2DC9527C7")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface IServerNotifications
    {
        [DispId(1)]
        void Advise([In] int NotifyId);

        [DispId(2)]
        void Unadvise();
        [DispId(3)]
        void NotifyInstances(int NotifyId);
        [DispId(4)]
        int[] NotifyIds { get; }
    }

    [ComImport, Guid("CB0A392D-F05E-48DA-BF33-1936D2CB77A5")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface ISettings
    {
        [DispId(1)]
        string CacheLocation { get; set; }
        [DispId(2)]
        string ReadSettings(uint SettingId);
    }

    #region Task Master Controller Interop
    //when an interop.exe is generated, this is the class by the same name that 
    //is found in the namespace.
    [ComImport, Guid("BA573264-5C48-4E3F-8E6C-ED7BDC18C503"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [CoClass(typeof(TaskMasterControllerClass))]
    public interface ITaskMasterController
    {
        [DispId(7)]
        void StartAllTasks();

        [DispId(8)]
        void StopAllTasks();

        [DispId(10)]
        void LoadAllTasks();

        [DispId(11)]
        void UnloadAllTasks();

        /// <summary>
        /// The returned interface pointer is wrapped as an ITaskMasterTask, so Start, Stop and
        /// IsRunning run in the COM server.
        /// </summary>
        [DispId(13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskMasterTask GetHostedTask(string TaskProgID);

        [DispId(17)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IServerNotifications CreateEventServer();

        [DispId(18)]
        ISettings SettingsManager { get;}

        [DispId(19)]
        uint ProcessId { get;}
    }
    /// <summary>
    /// Hosted tasks are reached only through GetHostedTask; this type has no CoClass, so it cannot
    /// be created with new.
    /// </summary>
    [ComImport, Guid("6286705A-50C7-428B-B818-599DC10988E9"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface ITaskMasterTask
    {
        [DispId(2)]
        string ProgID { get; }

        [DispId(3)]
        bool IsRunning { get; }

        [DispId(6)]
        void Start();

        [DispId(7)]
        void Stop();
    }

    //when an interop.exe is generated, this is the class by the same name that 
    //is found in the namespace.
    [ComImport, Guid("EB328D98-8AFE-4B44-9033-5FB3BE705051"), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    public class TaskMasterControllerClass : ITaskMasterController
    {
        /// <summary>
        /// InternalCall externs have no managed body; the runtime forwards each call to the COM
        /// object created from this class's Guid.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern virtual void StartAllTasks();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern virtual void StopAllTasks();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern virtual void LoadAllTasks();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern virtual void UnloadAllTasks();

        /// <summary>
        /// The ProgID is passed in as a BSTR, which is the string form COM dispatch calls expect.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern virtual ITaskMasterTask GetHostedTask([In] [MarshalAs(UnmanagedType.BStr)] string TaskProgID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern virtual IServerNotifications CreateEventServer();

        /// <summary>
        /// Only a getter is declared, so SettingsManager and ProcessId are read-only from managed
        /// code.
        /// </summary>
        public extern virtual ISettings SettingsManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        public extern virtual uint ProcessId
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
    #endregion
}
