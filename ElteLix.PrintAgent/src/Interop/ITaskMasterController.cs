using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
    // Include an explicit declaration of the same COM interface as the TaskMasterController.
    // This means .NET provides us with type safety.  
    [ComImport]
    [Guid("BA573264-5C48-4E3F-8E6C-ED7BDC18C503")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [CoClass(typeof(TaskMasterControllerClass))]
    public interface ITaskMasterController
    {
        /// <summary>
        /// The DispIds have gaps, so each value must match the native controller exactly;
        /// renumbering would call the wrong method.
        /// </summary>
        [DispId(7)]
        void StartAllTasks();

        [DispId(8)]
        void StopAllTasks();

        [DispId(10)]
        void LoadAllTasks();

        [DispId(11)]
        void UnloadAllTasks();

        /// <summary>
        /// The returned interface is marshalled as a COM interface pointer.
        /// </summary>
        [DispId(13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskMasterTask GetHostedTask(string TaskProgID);

        [DispId(17)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IServerNotifications CreateEventServer();

        [DispId(18)]
        ISettings SettingsManager { get; }

        /// <summary>
        /// This is the process id of the native task host.
        /// </summary>
        [DispId(19)]
        uint ProcessId { get; }
    }


    // Rather than using the Activator class, we can instantiate the COM class directly
    // by using the CoClass interface.


    // Include an explicit declaration of the same COM interface as the TaskMasterController.
    // This means .NET provides us with type safety.  
    [ComImport]
    [Guid("6286705A-50C7-428B-B818-599DC10988E9")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface ITaskMasterTask
    {
        /// <summary>
        /// The DispIds are bound to the native task object and must not change.
        /// </summary>
        [DispId(2)]
        string ProgID { get; }

        [DispId(3)]
        bool IsRunning { get; }

        [DispId(6)]
        void Start();

        [DispId(7)]
        void Stop();
    }


    // Include an explicit declaration of the same COM interface as the TaskMasterController.
    // This means .NET provides us with type safety.  
    [ComImport]
    [Guid("CB0A392D-F05E-48DA-BF33-1936D2CB77A5")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface ISettings
    {
        [DispId(1)]
        string CacheLocation { get; set; }

        /// <summary>
        /// SettingId is unsigned, and the setting comes back as a string.
        /// </summary>
        [DispId(2)]
        string ReadSettings(uint SettingId);
    }


    // Include an explicit declaration of the same COM interface as the TaskMasterController.
    // This means .NET provides us with type safety.  
    [ComImport]
    [Guid("321F9658-E10B-40A6-BA49-7AA2DC9527C7")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface IServerNotifications
    {
        /// <summary>
        /// NotifyId is an input-only argument, marked In, and is passed by value.
        /// </summary>
        [DispId(1)]
        void Advise([In] int NotifyId);
        [DispId(2)]
        void Unadvise();
        [DispId(3)]
        void NotifyInstances(int NotifyId);
        /// <summary>
        /// This property returns the notification ids as an integer array.
        /// </summary>
        [DispId(4)]
        int[] NotifyIds { get; }
    }


    // Define the class type as a subclass of the COM interface.
    // Note that we don't have to implement the members in the interface.
    // The implementation already exists in the TaskMasterController object.
    // By using the ClassInterface attribute, we stop the compiler from
    // creating its own combined class interface representing both this
    // class and its base interface.
    //                                                    
    [Guid("EB328D98-8AFE-4B44-9033-5FB3BE705051")] // Note: GUID for TaskMasterController
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class TaskMasterControllerClass : ITaskMasterController
    {
        /// <summary>
        /// The extern members have no managed bodies; calls are forwarded to the COM object created
        /// through the CoClass, and the CLSID in the Guid attribute must stay as it is.
        /// </summary>
        public virtual extern void StartAllTasks();
        
        public virtual extern void StopAllTasks();
        
        public virtual extern void LoadAllTasks();
        
        public virtual extern void UnloadAllTasks();
        
        public virtual extern ITaskMasterTask GetHostedTask([In, MarshalAs(UnmanagedType.BStr)] string TaskProgID);
        
        public virtual extern IServerNotifications CreateEventServer();
        
        public virtual extern ISettings SettingsManager { get; }
        
        public virtual extern uint ProcessId { get; }
    }
}
