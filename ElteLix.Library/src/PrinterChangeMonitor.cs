/*
 * Watches the local print server or single printers for spooler change notifications and turns
 * each signal into .NET events. Each Start call builds a Subscription, opens its printer and
 * notification handles, and then stores it in a dictionary keyed by printer name, replacing and
 * closing any earlier one. Every subscription keeps a one-shot thread-pool wait on its
 * notification handle. When the wait fires, the callback reads the change flags and job entries
 * under the subscription's lock, registers the next wait, and then raises the events outside the
 * lock. RefreshMonitoring and Dispose work on a snapshot of the dictionary, so they do not block
 * Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

using ElteLix.Library.Properties;

namespace ElteLix.Library
{
   /// <summary> PRINTER_NOTIFY_FIELD_* values a monitor can ask to be told about. </summary>
   public enum PrinterNotifyField : ushort
   {
      Status = 0x12
   }

   /// <summary> JOB_NOTIFY_FIELD_* values a monitor can ask to be told about. </summary>
   public enum JobNotifyField : ushort
   {
      Status = 0x0A
   }

   /// <summary>
   /// Carries the change flags from one notification read; it is only raised when at least one flag
   /// is set.
   /// </summary>
   public class PrinterChangeEventArgs : EventArgs
   {
      public PrinterChangeEventArgs(String printerName, PrinterChanges changes)
      {
         PrinterName = printerName;
         Changes = changes;
      }

      /// <summary> The monitored printer; null for the local server. </summary>
      public String PrinterName { get; private set; }

      public PrinterChanges Changes { get; private set; }
   }

   /// <summary>
   /// One of these is raised for each job entry in a notification block that reports the status
   /// field.
   /// </summary>
   public class PrintJobInformationChangeEventArgs : EventArgs
   {
      public PrintJobInformationChangeEventArgs(String printerName, Int32 jobId, JobNotifyField changedField, PrintJobInformation changedInfo)
      {
         PrinterName = printerName;
         JobId = jobId;
         ChangedField = changedField;
         ChangedInfo = changedInfo;
      }

      public String PrinterName { get; private set; }

      public Int32 JobId { get; private set; }

      public JobNotifyField ChangedField { get; private set; }

      /// <summary> The job as far as the notification tells it: its id, printer and the changed field. </summary>
      public PrintJobInformation ChangedInfo { get; private set; }
   }

   /// <summary>
   /// Watches the local print server or single printers through spooler change notifications
   /// (FindFirst/FindNextPrinterChangeNotification) and raises PrinterChange for the change flags
   /// and PrintJobInformationChange for each job field the spooler reports.
   /// </summary>
   public sealed class PrinterChangeMonitor : IDisposable
   {
      /// <summary>
      /// Subscriptions keyed by printer name, with String.Empty for the local server; the comparer
      /// makes "HP" and "hp" the same key. The dictionary is the lock object for every access to
      /// it.
      /// </summary>
      private readonly Dictionary<String, Subscription> subscriptions = new Dictionary<String, Subscription>(StringComparer.OrdinalIgnoreCase);

      public event EventHandler<PrinterChangeEventArgs> PrinterChange;

      public event EventHandler<PrintJobInformationChangeEventArgs> PrintJobInformationChange;

      #region Public methods

      /// <summary>
      /// Any failure while opening is wrapped in a PSException that carries the inner message; a
      /// subscription that is already running for the server is only replaced once the new one is
      /// open.
      /// </summary>
      public void StartMonitoringLocalServer(PrinterChanges changes, PrinterNotifyField[] printerFields, JobNotifyField[] jobFields)
      {
         try
         {
            Start(new Subscription(this, ChangeMonitorScope.Server, null, changes, printerFields, jobFields));
         }
         catch (Exception exception)
         {
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.StartMonitoringLocalServerNotificationsFailed, exception.Message), exception);
         }
      }

      public void StopMonitoringLocalServer()
      {
         // Server subscriptions are stored under String.Empty, which no printer can use because
         // StartMonitoringPrinter rejects empty names.
         Stop(String.Empty);
      }

      public void StartMonitoringPrinter(String printerName, PrinterChanges changes, PrinterNotifyField[] printerFields, JobNotifyField[] jobFields)
      {
         // An empty name is rejected as well, since it would collide with the server's key.
         if (String.IsNullOrEmpty(printerName))
         {
            throw new ArgumentNullException("printerName");
         }

         try
         {
            Start(new Subscription(this, ChangeMonitorScope.Printer, printerName, changes, printerFields, jobFields));
         }
         catch (Exception exception)
         {
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.StartMonitoringPrinterNotificationsFailed, printerName, exception.Message), exception);
         }
      }

      public void StopMonitoringPrinter(String printerName)
      {
         Stop(printerName);
      }

      /// <summary>
      /// Closes and opens again every notification handle, e.g. after the spooler restarted.
      /// </summary>
      public void RefreshMonitoring()
      {
         List<Subscription> current;
         lock (subscriptions)
         {
            // The snapshot lets Reopen run without holding the dictionary lock; a failure on one
            // subscription is logged and the loop goes on with the rest.
            current = new List<Subscription>(subscriptions.Values);
         }

         foreach (var subscription in current)
         {
            try
            {
               subscription.Reopen();
            }
            catch (Exception exception)
            {
               Log.ReportError("[PrinterChangeMonitor.RefreshMonitoring] Unable to refresh the notifications for '{0}': {1}",
                  subscription.Key, exception.Message);
            }
         }
      }

      public void Dispose()
      {
         List<Subscription> current;
         lock (subscriptions)
         {
            // The dictionary is cleared before closing, so a concurrent Stop finds nothing left to
            // close twice.
            current = new List<Subscription>(subscriptions.Values);
            subscriptions.Clear();
         }

         foreach (var subscription in current)
         {
            // A final close marks each subscription closed, so a callback that is already queued
            // returns without raising anything.
            subscription.Close(true);
         }
      }

      #endregion

      #region Private members

      private void Start(Subscription subscription)
      {
         // The subscription is opened before it is stored, so a failing open throws and leaves any
         // existing subscription for the key untouched.
         subscription.Open();

         Subscription replaced;
         lock (subscriptions)
         {
            subscriptions.TryGetValue(subscription.Key, out replaced);
            subscriptions[subscription.Key] = subscription;
         }

         // The old subscription is closed after the new one is in place, so for a short time both
         // can deliver events.
         if (replaced != null)
         {
            replaced.Close(true);
         }
      }

      private void Stop(String key)
      {
         Subscription subscription;
         lock (subscriptions)
         {
            // Stopping a key that is not monitored does nothing.
            if (subscriptions.TryGetValue(key, out subscription))
            {
               subscriptions.Remove(key);
            }
         }

         if (subscription != null)
         {
            subscription.Close(true);
         }
      }

      private void Raise(String printerName, PrinterChanges changes, IList<PrintJobInformationChangeEventArgs> jobChanges)
      {
         // A signal can carry only job entries and no flags, in which case just the job events are
         // raised.
         if (0 != changes)
         {
            EventHelper.Invoke(PrinterChange, this, new PrinterChangeEventArgs(printerName, changes));
         }

         foreach (var jobChange in jobChanges)
         {
            EventHelper.Invoke(PrintJobInformationChange, this, jobChange);
         }
      }

      /// <summary>
      /// Reads the job entries of a PRINTER_NOTIFY_INFO block; printer entries only show in the
      /// change flags.
      /// </summary>
      private static IList<PrintJobInformationChangeEventArgs> ReadJobChanges(String printerName, IntPtr notifyInfo)
      {
         var jobChanges = new List<PrintJobInformationChangeEventArgs>();
         // With no options block, FindNextPrinterChangeNotification hands back no info, so there
         // are only flags and no job changes.
         if (IntPtr.Zero == notifyInfo)
         {
            return jobChanges;
         }

         var header = (NativeMethods.PRINTER_NOTIFY_INFO)Marshal.PtrToStructure(notifyInfo, typeof(NativeMethods.PRINTER_NOTIFY_INFO));
         // A discarded block is only logged; the entries it still holds are read as usual.
         if (NativeMethods.PRINTER_NOTIFY_INFO_DISCARDED == (header.Flags & NativeMethods.PRINTER_NOTIFY_INFO_DISCARDED))
         {
            // The spooler dropped notifications; the owners' polls pick up what was missed.
            Log.ReportWarning("[PrinterChangeMonitor.ReadJobChanges] Notifications for '{0}' were discarded by the spooler.", printerName);
         }

         // The entries form an array that starts at the aData0 member, so entry i sits at
         // dataOffset + i * dataSize; with three entries, they lie at dataOffset, dataOffset +
         // dataSize and dataOffset + 2 * dataSize.
         var dataOffset = Marshal.OffsetOf(typeof(NativeMethods.PRINTER_NOTIFY_INFO), "aData0").ToInt32();
         var dataSize = Marshal.SizeOf(typeof(NativeMethods.PRINTER_NOTIFY_INFO_DATA));
         for (var index = 0; index < header.Count; index++)
         {
            var data = (NativeMethods.PRINTER_NOTIFY_INFO_DATA)Marshal.PtrToStructure(
               NativeMethods.MovePointer(notifyInfo, dataOffset + index * dataSize), typeof(NativeMethods.PRINTER_NOTIFY_INFO_DATA));

            // Only job entries for the status field become events; printer entries and any other
            // job fields are skipped.
            if ((ushort)NotificationType.Job == data.Type && (ushort)JobNotifyField.Status == data.Field)
            {
               // The status is a DWORD in adwData[0].
               var jobInfo = new NativeMethods.JOB_INFO_2 { JobId = data.Id, pPrinterName = printerName, Status = data.NotifyData.cbBuf };
               jobChanges.Add(new PrintJobInformationChangeEventArgs(printerName, (Int32)data.Id, JobNotifyField.Status,
                  new PrintJobInformation(printerName, jobInfo)));
            }
         }
         return jobChanges;
      }

      #endregion

      /// <summary>
      /// One monitored server or printer: its printer handle, its notification handle and the wait
      /// registered on it in the thread pool.
      /// </summary>
      private sealed class Subscription
      {
         private const uint NotifyOptionsVersion = 2;

         private readonly PrinterChangeMonitor owner;
         private readonly ChangeMonitorScope scope;
         private readonly String printerName;
         private readonly PrinterChanges changes;
         private readonly PrinterNotifyField[] printerFields;
         private readonly JobNotifyField[] jobFields;
         private SafePrinterHandle printerHandle;
         private SafePrinterChangeNotificationHandle changeHandle;
         private SafeLocalAllocHandle notifyOptions;
         private WaitHandle waitHandle;
         private RegisteredWaitHandle registeredWait;
         /// <summary>
         /// Set by a final Close; once set, callbacks return early and Reopen does nothing.
         /// </summary>
         private bool closed;

         public Subscription(PrinterChangeMonitor owner, ChangeMonitorScope scope, String printerName, PrinterChanges changes,
            PrinterNotifyField[] printerFields, JobNotifyField[] jobFields)
         {
            this.owner = owner;
            this.scope = scope;
            this.printerName = printerName;
            this.changes = changes;
            // Null field arrays are treated as empty, which makes BuildNotifyOptions return null
            // and asks the spooler for the change flags only.
            this.printerFields = printerFields ?? new PrinterNotifyField[0];
            this.jobFields = jobFields ?? new JobNotifyField[0];
         }

         public String Key
         {
            // The server's key is String.Empty so that it matches what StopMonitoringLocalServer
            // passes.
            get { return (ChangeMonitorScope.Server == scope) ? String.Empty : printerName; }
         }

         public void Open()
         {
            lock (this)
            {
               // Open also runs from Reopen after Close(false), so the flag is reset here.
               closed = false;
               // A null name opens the local print server.
               printerHandle = PrinterInformation.OpenPrinter(printerName, null);
               notifyOptions = BuildNotifyOptions();

               // When there are no fields, a null options pointer is passed.
               var optionsPointer = (notifyOptions != null) ? notifyOptions.DangerousGetHandle() : IntPtr.Zero;
               changeHandle = NativeMethods.FindFirstPrinterChangeNotification(printerHandle, changes, 0, optionsPointer);
               if (changeHandle.IsInvalid)
               {
                  // The error is read before CloseHandles, because closing the printer handle and
                  // the options block could overwrite it.
                  var error = Marshal.GetLastWin32Error();
                  CloseHandles();
                  throw new Win32Exception(error);
               }

               // The wait is registered only after the handle is known to be valid.
               waitHandle = changeHandle.ToWaitHandle();
               Register();
            }
         }

         public void Reopen()
         {
            lock (this)
            {
               // A subscription that has been stopped or disposed is not reopened.
               if (closed)
               {
                  return;
               }
               // Close(false) keeps the closed flag as it is. The lock is reentrant, so Close and
               // Open nest inside it, and no callback can run between them.
               Close(false);
               Open();
            }
         }

         /// <summary>
         /// final is true when the subscription is dropped, so a callback already queued does nothing.
         /// </summary>
         public void Close(bool final)
         {
            lock (this)
            {
               // A non-final close never clears a flag that a final close has already set.
               closed = closed || final;
               CloseHandles();
            }
         }

         private void CloseHandles()
         {
            // The wait is unregistered first, so no new callback is queued on a handle that is
            // about to be disposed; a callback already running holds this lock and finishes first.
            if (registeredWait != null)
            {
               registeredWait.Unregister(null);
               registeredWait = null;
            }
            // The notification handle was opened from the printer handle and is closed before it.
            if (changeHandle != null)
            {
               changeHandle.Dispose();
               changeHandle = null;
            }
            if (printerHandle != null)
            {
               printerHandle.Dispose();
               printerHandle = null;
            }
            // The options block is held until this point, for as long as the notification handle
            // is open.
            if (notifyOptions != null)
            {
               notifyOptions.Dispose();
               notifyOptions = null;
            }
            waitHandle = null;
         }

         private void Register()
         {
            // One wait per signal; the callback registers the next one after it has read the change.
            registeredWait = ThreadPool.RegisterWaitForSingleObject(waitHandle, OnSignalled, null, Timeout.Infinite, true);
         }

         private void OnSignalled(object state, bool timedOut)
         {
            PrinterChanges changed;
            IList<PrintJobInformationChangeEventArgs> jobChanges;

            lock (this)
            {
               // After CloseHandles, changeHandle is null, so a wait that fired late does nothing.
               if (closed || changeHandle == null)
               {
                  return;
               }

               IntPtr notifyInfo;
               // Passing IntPtr.Zero as options reads the pending change flags and the info block
               // without asking for a refresh.
               if (!NativeMethods.FindNextPrinterChangeNotification(changeHandle, out changed, IntPtr.Zero, out notifyInfo))
               {
                  // A handle that fails (e.g. the spooler went away) stays signalled: it is closed
                  // and waits for RefreshMonitoring to open it again.
                  Log.ReportError("[PrinterChangeMonitor.OnSignalled] {0}", String.Format(CultureInfo.CurrentCulture,
                     SR.GetNextPrinterNotificationFailed, new Win32Exception(Marshal.GetLastWin32Error()).Message));
                  CloseHandles();
                  return;
               }

               try
               {
                  jobChanges = ReadJobChanges(printerName, notifyInfo);
               }
               finally
               {
                  // The spooler allocates the info block; it is freed here even when reading it
                  // throws.
                  if (IntPtr.Zero != notifyInfo)
                  {
                     NativeMethods.FreePrinterNotifyInfo(notifyInfo);
                  }
               }

               // The one-shot wait has fired, so it is unregistered and a fresh one is registered
               // on the same handle.
               registeredWait.Unregister(null);
               Register();
            }

            // Raised outside the lock, so a handler may stop or refresh the monitoring.
            try
            {
               // Exceptions from handlers are logged, so they never escape onto a thread-pool
               // thread.
               owner.Raise(printerName, changed, jobChanges);
            }
            catch (Exception exception)
            {
               Log.ReportException(exception);
            }
         }

         /// <summary>
         /// PRINTER_NOTIFY_OPTIONS with one PRINTER_NOTIFY_OPTIONS_TYPE per notification type that
         /// has fields, and the field arrays after them, all in one block; null without fields.
         /// </summary>
         private SafeLocalAllocHandle BuildNotifyOptions()
         {
            // Printer fields come before job fields, and the types and field arrays keep that
            // order in the block.
            var types = new List<KeyValuePair<NotificationType, ushort[]>>();
            if (printerFields.Length > 0)
            {
               types.Add(new KeyValuePair<NotificationType, ushort[]>(NotificationType.Printer, Array.ConvertAll(printerFields, field => (ushort)field)));
            }
            if (jobFields.Length > 0)
            {
               types.Add(new KeyValuePair<NotificationType, ushort[]>(NotificationType.Job, Array.ConvertAll(jobFields, field => (ushort)field)));
            }
            // Null tells Open to pass no options.
            if (types.Count == 0)
            {
               return null;
            }

            var optionsSize = Marshal.SizeOf(typeof(NativeMethods.PRINTER_NOTIFY_OPTIONS));
            var typeSize = Marshal.SizeOf(typeof(NativeMethods.PRINTER_NOTIFY_OPTIONS_TYPE));
            // The block holds the header, then one type record per type, then all field arrays.
            // With two printer fields and one job field, the size is optionsSize + 2 * typeSize +
            // 3 * 2, and the job field starts 4 bytes after the printer fields.
            var size = optionsSize + types.Count * typeSize;
            foreach (var type in types)
            {
               size += type.Value.Length * sizeof(ushort);
            }

            // LPTR zero-fills the block, so any member not written stays zero.
            var block = SafeLocalAllocHandle.Allocate(size, LocalAllocFlags.LPTR);
            var pointer = block.DangerousGetHandle();
            var fieldsOffset = optionsSize + types.Count * typeSize;
            for (var index = 0; index < types.Count; index++)
            {
               // Each type's pFields points at its own run of ushorts in the tail of the block.
               var fieldsPointer = NativeMethods.MovePointer(pointer, fieldsOffset);
               var fields = types[index].Value;
               for (var field = 0; field < fields.Length; field++)
               {
                  Marshal.WriteInt16(fieldsPointer, field * sizeof(ushort), (short)fields[field]);
               }
               Marshal.StructureToPtr(new NativeMethods.PRINTER_NOTIFY_OPTIONS_TYPE
               {
                  Type = (ushort)types[index].Key,
                  Count = (uint)fields.Length,
                  pFields = fieldsPointer
               }, NativeMethods.MovePointer(pointer, optionsSize + index * typeSize), false);
               // The offset moves on past this type's fields, so the next type's fields follow
               // directly after them.
               fieldsOffset += fields.Length * sizeof(ushort);
            }
            // The header goes at the start of the block, and pTypes points just past it to the
            // first type record.
            Marshal.StructureToPtr(new NativeMethods.PRINTER_NOTIFY_OPTIONS
            {
               Version = NotifyOptionsVersion,
               Count = (uint)types.Count,
               pTypes = NativeMethods.MovePointer(pointer, optionsSize)
            }, pointer, false);
            return block;
         }
      }
   }
}
