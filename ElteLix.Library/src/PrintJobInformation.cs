using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;

using ElteLix.Library.Properties;

namespace ElteLix.Library
{
   /// <summary>
   /// The JOB_STATUS_* bits of a spooled job; a job usually carries several at once.
   /// </summary>
   [Flags]
   public enum PrintJobStatus
   {
      None = 0x00000000,
      Paused = 0x00000001,
      Error = 0x00000002,
      /// <summary> JOB_STATUS_DELETING: the job is being deleted. </summary>
      DeletionPending = 0x00000004,
      Spooling = 0x00000008,
      Printing = 0x00000010,
      Offline = 0x00000020,
      PaperOut = 0x00000040,
      Printed = 0x00000080,
      Deleted = 0x00000100,
      BlockedDevQueue = 0x00000200,
      UserIntervention = 0x00000400,
      Restart = 0x00000800,
      Complete = 0x00001000,
      Retained = 0x00002000,
      RenderingLocally = 0x00004000
   }

   /// <summary>
   /// A spooled print job, read at level 2 (JOB_INFO_2) from the queue it was opened on.
   /// </summary>
   public class PrintJobInformation
   {
      private const uint JobInformationLevel2 = 2;
      private const uint AttributeInformationLevel1 = 1;
      private const string QueryJobAttributesExport = "DrvQueryJobAttributes";

      private NativeMethods.JOB_INFO_2 jobInfo2;
      private DevMode devMode;
      /// <summary> The whole DEVMODE with the driver's private bytes, as the driver wants it back. </summary>
      private Byte[] devModeData;
      private String qualifiedName;
      private String userName;

      #region Constructors

      /// <summary>
      /// The DEVMODE is copied out here, while the buffer the structure was read from is still alive.
      /// </summary>
      internal PrintJobInformation(String qualifiedName, NativeMethods.JOB_INFO_2 jobInfo)
      {
         this.qualifiedName = qualifiedName;
         this.userName = jobInfo.pUserName;

         if (IntPtr.Zero != jobInfo.pDevMode)
         {
            this.devMode = (DevMode)Marshal.PtrToStructure(jobInfo.pDevMode, typeof(DevMode));
            this.devModeData = new Byte[(UInt16)this.devMode.Size + (UInt16)this.devMode.DriverExtra];
            Marshal.Copy(jobInfo.pDevMode, this.devModeData, 0, this.devModeData.Length);
         }

         // The pointers point into a buffer that is freed after construction.
         jobInfo.pDevMode = IntPtr.Zero;
         jobInfo.pSecurityDescriptor = IntPtr.Zero;
         this.jobInfo2 = jobInfo;
      }

      #endregion

      #region Static members

      /// <summary>
      /// Reads one job of the queue; a job that is gone throws.
      /// </summary>
      /// <param name="printerName">The queue name, as the job's QualifiedName will carry it.</param>
      /// <param name="jobId">The spooler's job id.</param>
      /// <param name="logError">True to log a failure before the exception is thrown.</param>
      public static PrintJobInformation GetPrintJobInformation(String printerName, Int32 jobId, Boolean logError)
      {
         try
         {
            using (var printerHandle = PrinterInformation.OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_USE))
            {
               uint requiredSize;
               using (var allocHandle = new SafeLocalAllocHandle())
               {
                  // This call only reports the needed size.
                  NativeMethods.GetJob(printerHandle, (uint)jobId, JobInformationLevel2, allocHandle, 0, out requiredSize);
               }

               if (0 == requiredSize)
               {
                  throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, SR.ErrorInvalidPrintJobId, jobId),
                     "jobId", new Win32Exception(Marshal.GetLastWin32Error()));
               }

               using (var allocHandle = SafeLocalAllocHandle.Allocate((int)requiredSize, LocalAllocFlags.LMEM_FIXED))
               {
                  uint bufferSize;
                  if (!NativeMethods.GetJob(printerHandle, (uint)jobId, JobInformationLevel2, allocHandle, requiredSize, out bufferSize))
                  {
                     throw new Win32Exception(Marshal.GetLastWin32Error());
                  }
                  return ReadJobs(printerName, allocHandle, 1)[0];
               }
            }
         }
         catch (Exception exception)
         {
            if (logError)
            {
               Log.ReportException(exception);
            }
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToGetPrintJobInformation, exception.Message), exception);
         }
      }

      /// <summary>
      /// Lists at most count jobs of the queue, starting at the zero-based position firstJob.
      /// </summary>
      public static ICollection<PrintJobInformation> ListPrintJobs(String printerName, Int32 firstJob, Int32 count)
      {
         try
         {
            using (var printerHandle = PrinterInformation.OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_USE))
            {
               uint requiredSize;
               uint jobsReturned;
               using (var allocHandle = new SafeLocalAllocHandle())
               {
                  NativeMethods.EnumJobs(printerHandle, (uint)firstJob, (uint)count, JobInformationLevel2, allocHandle, 0, out requiredSize, out jobsReturned);
               }

               // Zero bytes means there are no jobs in that range.
               if (0 == requiredSize)
               {
                  return new List<PrintJobInformation>();
               }

               using (var allocHandle = SafeLocalAllocHandle.Allocate((int)requiredSize, LocalAllocFlags.LMEM_FIXED))
               {
                  if (!NativeMethods.EnumJobs(printerHandle, (uint)firstJob, (uint)count, JobInformationLevel2, allocHandle, requiredSize, out requiredSize, out jobsReturned))
                  {
                     throw new Win32Exception(Marshal.GetLastWin32Error());
                  }
                  return ReadJobs(printerName, allocHandle, (int)jobsReturned);
               }
            }
         }
         catch (Exception exception)
         {
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToListPrintJobs, exception.Message), exception);
         }
      }

      private static IList<PrintJobInformation> ReadJobs(String printerName, SafeLocalAllocHandle jobInfoBuffer, Int32 jobCount)
      {
         var jobs = new List<PrintJobInformation>(jobCount);
         var scopeCorrect = Misc.AccessSafeHandle(jobInfoBuffer, (handle) =>
         {
            for (var index = 0; index < jobCount; index++)
            {
               // Entries are fixed-size JOB_INFO_2 structures; their strings follow them in the buffer.
               var currentPtr = NativeMethods.MovePointer(handle, index * Marshal.SizeOf(typeof(NativeMethods.JOB_INFO_2)));
               jobs.Add(new PrintJobInformation(printerName,
                  (NativeMethods.JOB_INFO_2)Marshal.PtrToStructure(currentPtr, typeof(NativeMethods.JOB_INFO_2))));
            }
         });
         if (!scopeCorrect)
         {
            throw new PSException(SR.CouldNotAccessPrintJobInformationBuffer);
         }
         return jobs;
      }

      #endregion

      #region Methods

      /// <summary>
      /// Deletes the job from its queue (JOB_CONTROL_DELETE), which also removes a kept printed job.
      /// </summary>
      public void Delete()
      {
         try
         {
            using (var printerHandle = PrinterInformation.OpenPrinter(qualifiedName))
            {
               if (!NativeMethods.SetJob(printerHandle, jobInfo2.JobId, 0, IntPtr.Zero, NativeMethods.JOB_CONTROL_DELETE))
               {
                  throw new Win32Exception(Marshal.GetLastWin32Error());
               }
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToSetPrintJobInformation, exception.Message), exception);
         }
      }

      /// <summary>
      /// Asks the printer driver's configuration DLL (DrvQueryJobAttributes, ATTRIBUTE_INFO_1) how
      /// the job's DEVMODE lays pages out. AttributeInfoIsValid tells whether the driver answered.
      /// </summary>
      /// <param name="configFile">The driver's configuration file (DRIVER_INFO_3.pConfigFile).</param>
      public void QueryJobAttributes(String configFile)
      {
         AttributeInfoIsValid = false;

         using (var library = NativeMethods.LoadLibrary(configFile))
         {
            if (library.IsInvalid)
            {
               throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var procedure = NativeMethods.GetProcAddress(library, QueryJobAttributesExport);
            if (IntPtr.Zero == procedure)
            {
               throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var queryJobAttributes = (NativeMethods.DrvQueryJobAttributes)Marshal.GetDelegateForFunctionPointer(
               procedure, typeof(NativeMethods.DrvQueryJobAttributes));

            using (var printerHandle = PrinterInformation.OpenPrinter(qualifiedName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_USE))
            using (var devModeHandle = SafeLocalAllocHandle.Allocate((devModeData != null) ? devModeData.Length : 0, LocalAllocFlags.LMEM_FIXED))
            {
               var attributeInfo = new NativeMethods.ATTRIBUTE_INFO_1();
               var answered = false;
               Misc.AccessSafeHandle(printerHandle, (printer) => Misc.AccessSafeHandle(devModeHandle, (devModePointer) =>
               {
                  // A job without a DEVMODE is queried with none; the driver then uses its defaults.
                  if (devModeData != null)
                  {
                     Marshal.Copy(devModeData, 0, devModePointer, devModeData.Length);
                  }
                  answered = queryJobAttributes(printer, (devModeData != null) ? devModePointer : IntPtr.Zero,
                     AttributeInformationLevel1, ref attributeInfo);
               }));

               if (answered)
               {
                  // N-up done by the spooler and by the driver multiply; one of them is normally 1.
                  AttributeInfoPagesPerSide = (Int32)(Math.Max(1, attributeInfo.dwJobNumberOfPagesPerSide) *
                     Math.Max(1, attributeInfo.dwDrvNumberOfPagesPerSide));
                  AttributeInfoPageOrderFlags = (Int32)(attributeInfo.dwJobPageOrderFlags | attributeInfo.dwDrvPageOrderFlags);
                  AttributeInfoIsValid = true;
               }
               else
               {
                  Log.ReportWarning("[PrintJobInformation.QueryJobAttributes] {0} ({1}, job ID {2})",
                     SR.ErrorJobAttributeInfoNotValid, configFile, JobId);
               }
            }
         }
      }

      #endregion

      #region Properties

      public Boolean AttributeInfoIsValid { get; private set; }

      public Int32 AttributeInfoPageOrderFlags { get; private set; }

      public Int32 AttributeInfoPagesPerSide { get; private set; }

      public String DataType
      {
         get { return jobInfo2.pDatatype; }
      }

      /// <summary>
      /// The job's DEVMODE; with none, Fields is None.
      /// </summary>
      public DevMode DevMode
      {
         get { return devMode; }
      }

      public String DocumentName
      {
         get { return jobInfo2.pDocument; }
      }

      public Int32 JobId
      {
         get { return (Int32)jobInfo2.JobId; }
      }

      public Int32 PagesPrinted
      {
         get { return (Int32)jobInfo2.PagesPrinted; }
      }

      /// <summary>
      /// The printer name the spooler reports in the job.
      /// </summary>
      public String PrinterName
      {
         get { return jobInfo2.pPrinterName; }
      }

      /// <summary>
      /// The queue name the job was read through (as passed to GetPrintJobInformation/ListPrintJobs).
      /// </summary>
      public String QualifiedName
      {
         get { return qualifiedName; }
      }

      /// <summary>
      /// Size of the spooled job in bytes.
      /// </summary>
      public Int32 Size
      {
         get { return (Int32)jobInfo2.Size; }
      }

      public PrintJobStatus Status
      {
         get { return (PrintJobStatus)jobInfo2.Status; }
      }

      /// <summary>
      /// JOB_INFO_2.Submitted is a UTC time.
      /// </summary>
      public DateTime SubmittedUtc
      {
         get
         {
            var submitted = jobInfo2.Submitted;
            return new DateTime(submitted.wYear, submitted.wMonth, submitted.wDay, submitted.wHour,
               submitted.wMinute, submitted.wSecond, submitted.wMilliseconds, DateTimeKind.Utc);
         }
      }

      public Int32 TotalPages
      {
         get { return (Int32)jobInfo2.TotalPages; }
      }

      /// <summary>
      /// The job owner; a caller may replace it with a more accurate name.
      /// </summary>
      public String UserName
      {
         get { return userName; }
         set { userName = value; }
      }

      /// <summary>
      /// The domain the user name resolves to ("DOMAIN\user"); empty when it does not resolve.
      /// </summary>
      public String UserDomainName
      {
         get
         {
            try
            {
               var sid = new NTAccount(userName).Translate(typeof(SecurityIdentifier));
               var account = ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
               var backslash = account.IndexOf('\\');
               return (backslash > 0) ? account.Substring(0, backslash) : String.Empty;
            }
            catch (Exception exception)
            {
               Log.ReportDebug(ImportanceLevel.Routine + 5, "[PrintJobInformation.UserDomainName] The user '{0}' does not resolve: {1}",
                  userName, exception.Message);
               return String.Empty;
            }
         }
      }

      #endregion
   }
}
