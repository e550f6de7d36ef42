/*
 * Wraps one Windows print-spooler printer as a cached level-5 or level-2 printer record and
 * exposes its settings, its per-printer registry data, its ports, its driver details and queue
 * commands. Instances are mostly built at level 5 from a name, a handle or an enumeration.
 * Properties that need level-2 fields call PromoteToPrinterInfo2, which reopens the printer by
 * name and re-reads it at level 2 while carrying over attributes and port names. Edits change only
 * the cached struct and reach the spooler through Save or SetPrinterInformation, while commands,
 * status and printer data go straight to the spooler on a freshly opened handle. Native calls that
 * fill buffers first ask for the needed size with an empty buffer, then call again with a buffer
 * of that size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Microsoft.Win32;

using ElteLix.Library.Properties;

namespace ElteLix.Library
{
   /// <summary>
   /// printerInfoLevel decides which of the two cached structs is authoritative. Name, port and
   /// attribute members read from that struct, and every level-2 property promotes the record
   /// before touching printerInfo2.
   /// </summary>
   public class PrinterInformation
   {
      /// <summary>
      /// False, so the overloads without the flag raise a Win32Exception when the key or value does
      /// not exist.
      /// </summary>
      private const bool DefaultIgnoreKeyNotFound = false;
      public const string EvritroDataKeyName = "ElteLix";
      public const string PrinterDriverDataKey = "PrinterDriverData";
      public const string PrinterSpoolDirectoryValue = "SpoolDirectory";
      public const string SpoolerDefaultSpoolDirectoryValue = "DefaultSpoolDirectory";
      /// <summary>
      /// Null until ColorCapable first queries the driver; after that the cached answer is returned
      /// without another native call.
      /// </summary>
      private Boolean? colorCapable;
      /// <summary>
      /// Null until PortNames is first read; then it holds the parsed list that SetPortNames joins
      /// back into the structs when saving.
      /// </summary>
      private List<String> portNames;
      /// <summary>
      /// Only one of the two structs holds a loaded record at a time; loading one resets the other
      /// to an empty struct.
      /// </summary>
      private NativeMethods.PRINTER_INFO_2 printerInfo2;
      private NativeMethods.PRINTER_INFO_5 printerInfo5;
      /// <summary>
      /// Holds 2 or 5 once a record is loaded. It stays 0 when the default constructor finds no
      /// valid default printer, and name-based members then read the empty level-2 struct.
      /// </summary>
      private Int32 printerInfoLevel;
      /// <summary>
      /// The three name fields are filled together on first access, keyed on unqualifiedPrinterName
      /// being null, and are not recomputed if the record is later promoted.
      /// </summary>
      private String unqualifiedPrinterName;
      private String qualifiedPrinterName;
      private String rawPrinterName;
      /// <summary>
      /// Supplies the device mode attached to a level-2 save. It is set by the default constructor,
      /// or when a level-2 record naming a printer is loaded.
      /// </summary>
      private PrinterSettings printerSettings;

      /// <summary>
      /// Level passed to GetPrinterDriver; DriverInformation is built from the level-3 buffer.
      /// </summary>
      private const Int32 DriverInformationLevel = 3;
      /// <summary>
      /// These level numbers also serve as the record level for EnumPorts, which ListPorts calls
      /// with level 2.
      /// </summary>
      internal const Int32 PrinterInformationLevel2 = 2;
      internal const Int32 PrinterInformationLevel5 = 5;
      /// <summary>
      /// ListPrinterInformation answers this error code with a warning and an empty list instead of
      /// throwing.
      /// </summary>
      private const Int32 ErrorInvalidName = 123;

      #region StaticMembers

      /// <summary>
      /// Returns quietly for ErrorSuccess or for any code listed in ignoredErrors, and otherwise
      /// throws a Win32Exception carrying that code. Passing null or no list makes every
      /// non-success code throw. For example, ErrorMoreData passes when ErrorMoreData is listed,
      /// but throws when the list is empty.
      /// </summary>
      private static void CheckResult(uint result, params uint[] ignoredErrors)
      {
         if (result != NativeMethods.ErrorSuccess)
         {
            if (null == ignoredErrors || !Array.Exists(ignoredErrors, result.Equals))
            {
               var win32Exception = new Win32Exception((int) result);
               throw win32Exception;
            }
         }
      }

      /// <summary>
      /// Maps the flag to an ignore list holding only ErrorFileNotFound. A missing key is then
      /// tolerated when the flag is true and raises a Win32Exception when it is false.
      /// </summary>
      private static void CheckResultIgnoreKeyNotFound(uint result, bool ignoreKeyNotFound)
      {
         CheckResult(result, ignoreKeyNotFound ? new[] { NativeMethods.ErrorFileNotFound } : null);
      }

      #endregion

      #region Methods

      public void DeletePrinterData(String keyName)
      {
         DeletePrinterData(keyName, DefaultIgnoreKeyNotFound);
      }

      /// <summary>
      /// Opens the printer by its qualified name with the administer access of the one-argument
      /// OpenPrinter and deletes the key named keyName. The handle is closed when the using block
      /// ends.
      /// </summary>
      public void DeletePrinterData(String keyName, Boolean ignoreKeyNotFound)
      {
         using(var printerHandle = OpenPrinter(QualifiedPrinterName))
         {
            DeletePrinterData(printerHandle, keyName, ignoreKeyNotFound);
         }
      }

      /// <summary>
      /// Shared by the public overloads and DeletePrinterDataIfKeyEmpty, so the latter can reuse
      /// the handle it already opened.
      /// </summary>
      private static void DeletePrinterData(SafePrinterHandle printerHandle, string keyName, bool ignoreKeyNotFound)
      {
          CheckResultIgnoreKeyNotFound(NativeMethods.DeletePrinterKey(printerHandle, keyName), ignoreKeyNotFound);
      }

      public void DeletePrinterData(String keyName, String valueName)
      {
         DeletePrinterData(keyName, valueName, DefaultIgnoreKeyNotFound);
      }

      /// <summary>
      /// Returns the native success flag rather than throwing, so a false result is the only sign
      /// of failure.
      /// </summary>
      public Boolean DeletePrinter()
      {
         using (var printerHandle = OpenPrinter(QualifiedPrinterName))
         {
            return NativeMethods.DeletePrinter(printerHandle);
         }
      }

      /// <summary>
      /// Deletes a single value under keyName, leaving the key and its other values in place.
      /// </summary>
      public void DeletePrinterData(String keyName, String valueName, Boolean ignoreKeyNotFound)
      {
         using (var printerHandle = OpenPrinter(QualifiedPrinterName))
         {
            CheckResultIgnoreKeyNotFound(NativeMethods.DeletePrinterDataEx(printerHandle, keyName, valueName), ignoreKeyNotFound);
         }
      }

      public Boolean DeletePrinterDataIfKeyEmpty(String keyName)
      {
         return DeletePrinterDataIfKeyEmpty(keyName, DefaultIgnoreKeyNotFound);
      }

      /// <summary>
      /// Uses one handle for both enumerations and the delete. With ignoreKeyNotFound true and a
      /// key that does not exist, both lists come back empty. The delete is then attempted, its
      /// not-found result is ignored, and true is returned.
      /// </summary>
      public Boolean DeletePrinterDataIfKeyEmpty(String keyName, Boolean ignoreKeyNotFound)
      {
         var keyDeleted = false;
         using (var printerHandle = OpenPrinter(QualifiedPrinterName))
         {
            // Are there any subkeys? If so, stop
            var keys = EnumPrinterKeys(printerHandle, keyName, ignoreKeyNotFound);
            // A key with any subkey is left untouched and false is returned.
            if(0 == keys.Length)
            {
               // Are there any values? If so, stop
               var values = EnumPrinterValues(printerHandle, keyName, ignoreKeyNotFound);
               if (0 == values.Count)
               {
                  // Delete the now empty key
                  DeletePrinterData(printerHandle, keyName, ignoreKeyNotFound);
                  keyDeleted = true;
               }
            }
         }
         return keyDeleted;
      }

      /// <summary>
      /// An empty key name enumerates the top-level keys of the printer's data.
      /// </summary>
      public String[] EnumPrinterKeys()
      {
          return EnumPrinterKeys(String.Empty, DefaultIgnoreKeyNotFound);
      }

      public String[] EnumPrinterKeys(bool ignoreKeyNotFound)
      {
          return EnumPrinterKeys(String.Empty, ignoreKeyNotFound);
      }

      public String[] EnumPrinterKeys(String keyName)
      {
          using (var printerHandle = OpenPrinter(QualifiedPrinterName))
          {
              return EnumPrinterKeys(printerHandle, keyName, DefaultIgnoreKeyNotFound); 
          }
      }

      public String[] EnumPrinterKeys(String keyName, Boolean ignoreKeyNotFound)
      {
         using (var printerHandle = OpenPrinter(QualifiedPrinterName))
         {
             return EnumPrinterKeys(printerHandle, keyName, ignoreKeyNotFound);
         }
      }

      /// <summary>
      /// The first call, with an empty buffer and size 0, is expected to fail with ErrorMoreData
      /// and report the byte size needed. If that call succeeds, or fails with a tolerated
      /// not-found code, no second call is made and an empty array is returned.
      /// </summary>
      private static String[] EnumPrinterKeys(SafePrinterHandle printerHandle, String keyName, Boolean ignoreKeyNotFound)
      {
          var keys = new List<String>();

          Int32 requiredSize, keysReturned;
          uint result; 
          using (var allocHandle = new SafeLocalAllocHandle())
          {
              result = NativeMethods.EnumPrinterKey(printerHandle, keyName, allocHandle, 0, out requiredSize);
              // Only the size query is checked against the not-found option; any failure of the
              // second call throws.
              if (ignoreKeyNotFound)
              {
                  CheckResult(result, NativeMethods.ErrorMoreData, NativeMethods.ErrorFileNotFound);
              }
              else
              {
                  CheckResult(result, NativeMethods.ErrorMoreData);
              }
          }

          if (NativeMethods.ErrorMoreData == result)
          {
              using (var allocHandle = SafeLocalAllocHandle.Allocate(requiredSize, LocalAllocFlags.LMEM_FIXED))
              {
                  CheckResult(NativeMethods.EnumPrinterKey(printerHandle, keyName, allocHandle, requiredSize, out keysReturned));
                  // The value returned in keysReturned is passed as the buffer's byte size. With
                  // two-byte characters, the minimum size of 4 stops the copy once only the final
                  // terminators remain. For the 10-byte buffer holding A, null, B, null, null, "A"
                  // consumes 4 bytes leaving 6, "B" consumes 4 leaving 2, and the loop ends with
                  // two keys.
                  Misc.AccessSafeHandle(allocHandle, (handle) => CopyFromMultiStringBuffer(keys, handle, keysReturned, (2 * Marshal.SystemDefaultCharSize)));
              }
          }
          return keys.ToArray();
      }

      public IDictionary<String, Object> EnumPrinterValues(String keyName)
      {
         return EnumPrinterValues(keyName, DefaultIgnoreKeyNotFound);
      }

      public IDictionary<String, Object> EnumPrinterValues(String keyName, Boolean ignoreKeyNotFound)
      {
         using (var printerHandle = OpenPrinter(QualifiedPrinterName))
         {
            return EnumPrinterValues(printerHandle, keyName, ignoreKeyNotFound);
         }
      }

      /// <summary>
      /// Follows the same two-call pattern as EnumPrinterKeys; an empty key or a tolerated
      /// not-found result yields an empty dictionary. The buffer begins with valuesReturned
      /// contiguous PRINTER_ENUM_VALUES entries. Their names and data are copied into managed
      /// objects inside the callback, while the buffer is still allocated.
      /// </summary>
      private static IDictionary<String, Object> EnumPrinterValues(SafePrinterHandle printerHandle, String keyName, Boolean ignoreKeyNotFound)
      {
          var values = new Dictionary<String, Object>();

          Int32 requiredSize, valuesReturned;
          uint result;
          using (var allocHandle = new SafeLocalAllocHandle())
          {
              result = NativeMethods.EnumPrinterDataEx(printerHandle, keyName, allocHandle, 0, out requiredSize, out valuesReturned);
              if (ignoreKeyNotFound)
              {
                  CheckResult(result, NativeMethods.ErrorMoreData, NativeMethods.ErrorFileNotFound);
              }
              else
              {
                  CheckResult(result, NativeMethods.ErrorMoreData);
              }
          }

          if (NativeMethods.ErrorMoreData == result)
          {
              using (var allocHandle = SafeLocalAllocHandle.Allocate(requiredSize, LocalAllocFlags.LMEM_FIXED))
              {
                  Int32 bytesReturned;
                  // valuesReturned from this second call is the entry count walked below.
                  CheckResult(NativeMethods.EnumPrinterDataEx(printerHandle, keyName, allocHandle, requiredSize, out bytesReturned, out valuesReturned));
                  Misc.AccessSafeHandle(allocHandle, (handle) =>
                  {
                     var currentPtr = handle;
                     // Entries are stepped through with a stride of the marshalled struct size, so
                     // the managed struct layout must match the native one.
                     var enumValuesSize = Marshal.SizeOf(typeof (NativeMethods.PRINTER_ENUM_VALUES));
                     for (var index = 0; index < valuesReturned; index++)
                     {
                        var printerEnumValue = (NativeMethods.PRINTER_ENUM_VALUES)
                                               Marshal.PtrToStructure(currentPtr, typeof (NativeMethods.PRINTER_ENUM_VALUES));
                        currentPtr = (IntPtr) ((long) currentPtr + enumValuesSize);
                        // cbValueName counts bytes including the terminating null, so with
                        // two-byte characters a 12-byte name gives 12/2 - 1 = 5 characters.
                        var valueName = Marshal.PtrToStringAuto(
                            printerEnumValue.pValueName, printerEnumValue.cbValueName/Marshal.SystemDefaultCharSize - 1);
                        var valueData = GetRegistryValueAsObject(printerEnumValue.dwType, printerEnumValue.cbData, printerEnumValue.pData);
                        // Indexer assignment means a repeated name replaces the earlier entry
                        // instead of throwing as Add would.
                        values[valueName] = valueData;
                     }
                  });
              }
          }

          return values;
      }

      /// <summary>
      /// Converts one registry-typed buffer into a managed value. Binary becomes a byte array of
      /// bufferSize bytes, DWord an Int32, QWord an Int64, String and ExpandString a string, and
      /// MultiString a string array. Any other kind returns null.
      /// </summary>
      private static object GetRegistryValueAsObject(RegistryValueKind registryValueKind, int bufferSize, IntPtr buffer)
      {
          object retValue = null;
          bool expand = false;
          switch (registryValueKind)
          {
              case RegistryValueKind.Binary:
                  retValue = new Byte[bufferSize];
                  Marshal.Copy(buffer, (Byte[]) retValue, 0, bufferSize);
                  break;

              case RegistryValueKind.DWord:
                  retValue = Marshal.ReadInt32(buffer);
                  break;

              // Sets the flag and jumps to the String case so both kinds share the length
              // handling; only ExpandString then substitutes environment variables such as %TEMP%.
              case RegistryValueKind.ExpandString:
                  expand = true;
                  goto case RegistryValueKind.String;

              case RegistryValueKind.MultiString:
                  var multiStringValues = new List<string>();
                  // A one-character minimum stops the loop when only the final terminating null is
                  // left.
                  CopyFromMultiStringBuffer(multiStringValues, buffer, bufferSize, Marshal.SystemDefaultCharSize);
                  retValue = multiStringValues.ToArray();
                  break;

              case RegistryValueKind.QWord:
                  retValue = Marshal.ReadInt64(buffer);
                  break;

              case RegistryValueKind.String:
                  // bufferSize includes the terminating null, so one character is dropped; a
                  // 10-byte value with two-byte characters yields 4 characters.
                  retValue = Marshal.PtrToStringAuto(buffer, bufferSize/Marshal.SystemDefaultCharSize - 1);
                  if (expand)
                  {
                      retValue = Environment.ExpandEnvironmentVariables((String) retValue);
                  }
                  break;
          }
          return retValue;
      }

      /// <summary>
      /// Reads consecutive null-terminated strings into stringList until no more than minSize bytes
      /// remain. bufferSize is a byte count that shrinks by each string's length plus one
      /// terminator. With two-byte characters and minSize 2, the 14-byte buffer ab, null, cd, null,
      /// null works out as follows: "ab" consumes 6 bytes leaving 8, "cd" consumes 6 leaving 2, and
      /// two strings are returned.
      /// </summary>
      private static void CopyFromMultiStringBuffer(IList<string> stringList, IntPtr buffer, int bufferSize, int minSize)
      {
          int stringSize;
          var currentPtr = buffer;
          do
          {
              // While uncommon, it is possible for a stored value to be be a zero length string. When this
              // happens, it surfaces as just the nulls on a value enumeration call rather than as a zero
              // length string (followed immediately by another null)
              if (bufferSize <= minSize)
              {
                  break;
              }
              var theString = Marshal.PtrToStringAuto(currentPtr);
              stringSize = (theString.Length*Marshal.SystemDefaultCharSize) + Marshal.SystemDefaultCharSize;
              bufferSize -= stringSize;
              currentPtr = (IntPtr) ((long) currentPtr + stringSize);
              stringList.Add(theString);
          } while (bufferSize > minSize);
      }

      /// <summary>
      /// Reads the value as a DWORD, mapping 0 to false and any other number to true. A missing key
      /// or value gives null rather than false.
      /// </summary>
      public Boolean? ReadBooleanPrinterData(String keyName, String valueName)
      {
         var integerValue = ReadIntegerPrinterData(keyName, valueName);
         if(!integerValue.HasValue) return null;
         return Convert.ToBoolean(integerValue, CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Returns null when the key or value is absent or has no data. Every failure, including a
      /// type mismatch from ReadPrinterData, is logged and rethrown as a PSException that names the
      /// qualified printer and wraps the original.
      /// </summary>
      public Int32? ReadIntegerPrinterData(String keyName, String valueName)
      {
         try
         {
            Int32? data = null;
            using (var allocHandle = ReadPrinterData(keyName, valueName, RegistryValueKind.DWord))
            {
               if (null != allocHandle)
               {
                  // A false result from AccessSafeHandle is treated as the buffer being
                  // unreadable.
                  var scopeCorrect = Misc.AccessSafeHandle(allocHandle, (handle) => data = Marshal.ReadInt32(handle));
                  if (false == scopeCorrect)
                  {
                     throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToReadPrinterData,
                        QualifiedPrinterName, SR.CouldNotAccessPrinterDataBuffer));
                  }
               }
            }
            return data;
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToReadPrinterData, QualifiedPrinterName, exception.Message), exception);
         }
      }

      /// <summary>
      /// The first call passes an empty buffer and size 0 to learn the stored type and byte size. A
      /// not-found result and an immediate success both mean there is nothing to read and return
      /// null. Any other code except ErrorMoreData throws, and a stored type different from
      /// expectedDataType throws a PSException. The caller owns the returned buffer; both callers
      /// dispose it with using.
      /// </summary>
      private SafeLocalAllocHandle ReadPrinterData(String keyName, String valueName, RegistryValueKind expectedDataType)
      {
         // Requests read access only, unlike the administer access used by the write and delete
         // methods.
         using (var printerHandle = OpenPrinter(QualifiedPrinterName, NativeMethods.OpenPrinterAccessMask.PRINTER_READ))
         {
            uint dataType;
            uint bytesNeeded;
             uint result = NativeMethods.GetPrinterDataEx(printerHandle, keyName, valueName, out dataType,
                                                          new SafeLocalAllocHandle(), 0, out bytesNeeded);
            if (NativeMethods.ErrorFileNotFound == result || NativeMethods.ErrorSuccess == result)
            {
               return null; // Key or value not found; return null, zero, or empty string
            }
            CheckResult(result, NativeMethods.ErrorMoreData);
            if ((uint)expectedDataType != dataType)
            {
               throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToReadPrinterData, 
                  QualifiedPrinterName, SR.UnexpectedDataTypeReturned));
            }

            // If the expected data type is a string type then the buffer needs to be extra large and set 
            // to NULL in order to allow the SetPrinter API to get a string variable as input
            var dwFlags = LocalAllocFlags.LMEM_FIXED;
            if(expectedDataType == RegistryValueKind.String || expectedDataType == RegistryValueKind.ExpandString || expectedDataType == RegistryValueKind.MultiString)
            {
              // The extra zeroed bytes guarantee termination even if the stored data lacks it. A
              // 10-byte string value gets a 12-byte buffer, and a multi-string gets four extra
              // bytes for its double terminator.
              bytesNeeded += (uint)(expectedDataType == RegistryValueKind.MultiString ? 4 : 2);
              dwFlags |= LocalAllocFlags.LMEM_ZEROINIT;
            }
            var allocHandle = SafeLocalAllocHandle.Allocate((int)bytesNeeded, dwFlags);

            // bytesNeeded serves as both the buffer size passed in and the size reported back by
            // this second call.
            CheckResult(NativeMethods.GetPrinterDataEx(printerHandle, keyName, valueName, out dataType, allocHandle, bytesNeeded, out bytesNeeded));
            return allocHandle;
         }
      }

      /// <summary>
      /// Works like ReadIntegerPrinterData but for String-typed values, reading up to the first
      /// null, which the zeroed padding from ReadPrinterData always supplies. ExpandString and
      /// MultiString values fail the type check rather than being converted.
      /// </summary>
      public String ReadStringPrinterData(String keyName, String valueName)
      {
         try
         {
            String data = null;
            using (var allocHandle = ReadPrinterData(keyName, valueName, RegistryValueKind.String))
            {
               if (null != allocHandle)
               {
                  var scopeCorrect = Misc.AccessSafeHandle(allocHandle, (handle) => data = Marshal.PtrToStringAuto(handle));
                  if (false == scopeCorrect)
                  {
                     throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToReadPrinterData,
                        QualifiedPrinterName, SR.CouldNotAccessPrinterDataBuffer));
                  }
               }
            }
            return data;
         }
         catch (Exception exception) 
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToReadPrinterData, QualifiedPrinterName, exception.Message), exception);
         }
      }

      /// <summary>
      /// Stored as a DWORD: true becomes 1 and false becomes 0, which ReadBooleanPrinterData reads
      /// back.
      /// </summary>
      public void WritePrinterData(String keyName, String valueName, Boolean data)
      {
         WritePrinterData(keyName, valueName, Convert.ToInt32(data, CultureInfo.InvariantCulture));
      }

      public void WritePrinterData(String keyName, String valueName, Int32 data)
      {
         try
         {
            using (var printerHandle = OpenPrinter(QualifiedPrinterName))
            {
                // Passed by reference with a size of 4 bytes, the width of a DWORD.
                CheckResult(NativeMethods.SetPrinterDataEx(printerHandle, keyName, valueName, (uint)RegistryValueKind.DWord, ref data, 4));
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToWritePrinterData, QualifiedPrinterName, exception.Message));
         }
      }

      /// <summary>
      /// A null string is rejected before the printer is opened. Later failures are logged and
      /// rethrown as a PSException carrying the original message.
      /// </summary>
      public void WritePrinterData(String keyName, String valueName, String data)
      {
         if (null == data)
            throw new ArgumentNullException("data");

         try
         {
            using (var printerHandle = OpenPrinter(QualifiedPrinterName))
            {
                // The byte size counts two bytes per character plus two for the terminating null,
                // so "abc" is written as 8 bytes.
                CheckResult(NativeMethods.SetPrinterDataEx(printerHandle, keyName, valueName, (uint)RegistryValueKind.String, data, (data.Length * 2) + 2));
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToWritePrinterData, QualifiedPrinterName, exception.Message));
         }
      }

      #region Constructors

      /// <summary>
      /// Describes the system default printer at level 5. When PrinterSettings reports no valid
      /// default, nothing is loaded and printerInfoLevel stays 0.
      /// </summary>
      public PrinterInformation()
      {
          printerSettings = new PrinterSettings();
          if(printerSettings.IsValid)
          {
              Initialize(printerSettings.PrinterName, PrinterInformationLevel5);
          }
      }

      /// <summary>
      /// Copies the cached struct at its current level without touching the spooler; an instance
      /// with no loaded level is instead reopened by its raw name at level 5.
      /// LoadQualifiedAndUnqualifiedPrinterNames uses this copy, so reading ServerName promotes the
      /// copy and not the original.
      /// </summary>
      protected internal PrinterInformation(PrinterInformation printerInformation)
      {
         if (printerInformation.printerInfoLevel == PrinterInformationLevel2)
         {
            this.Initialize(printerInformation.printerInfo2);
         }
         else if (printerInformation.printerInfoLevel == PrinterInformationLevel5)
         {
            this.Initialize(printerInformation.printerInfo5);
         }
         else
         {
            this.Initialize(printerInformation.RawPrinterName, PrinterInformationLevel5);
         }
      }

      internal PrinterInformation(NativeMethods.PRINTER_INFO_2 printerInfo2)
      {
         Initialize(printerInfo2);
      }

      internal PrinterInformation(NativeMethods.PRINTER_INFO_5 printerInfo5)
      {
         Initialize(printerInfo5);
      }

      protected internal PrinterInformation(SafePrinterHandle printerHandle, Int32 infoLevel)
      {
         this.Initialize(printerHandle, infoLevel);
      }

      /// <summary>
      /// Opens the printer by name with use access and loads the record at infoLevel, which must be
      /// 2 or 5.
      /// </summary>
      protected internal PrinterInformation(String printerName, Int32 infoLevel)
      {
         this.Initialize(printerName, infoLevel);
      }

      /// <summary>
      /// Attributes and port names are both held at level 5, the level read for these options.
      /// </summary>
      protected internal PrinterInformation(String printerName, ListPrinterOptions options)
         : this(printerName, PrinterInformationLevel5)
      {
      }

      #endregion

      #region PrinterCommandMethods

      /// <summary>
      /// Sends a pause, resume or purge command through SetPrinter at level 0 with no buffer. The
      /// handle comes from the one-argument OpenPrinter, so it has administer access, and the
      /// printer is addressed by the name exactly as held in the record.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      private void CommandPrinter(NativeMethods.PrinterCommand printerCommand)
      {
         try
         {
            using (var printerHandle = OpenPrinter(InternalPrinterName))
            {
               if (!NativeMethods.SetPrinter(printerHandle, 0, IntPtr.Zero, printerCommand))
               {
                  throw new Win32Exception(Marshal.GetLastWin32Error());
               }
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToSetPrinterInformation, InternalPrinterName, exception.Message), exception);
         }
      }

      #endregion

      /// <summary>
      /// Gets an object containing the driver information for the printer
      /// </summary>
      public DriverInformation GetDriverInformation()
      {
         // An instance with no loaded printer name, such as one built when no default printer
         // exists, cannot be queried.
         if(String.IsNullOrEmpty(InternalPrinterName))
         {
            throw new InvalidOperationException();
         }
         return GetDriverInformation(InternalPrinterName);
      }

      #region GetDriverInformation Method

      /// <summary>
      /// Gets an object containing the driver information for the provided printer name
      /// </summary>
      /// <param name="printerName">The name of the printer to query</param>
      /// <returns>A populated DriverInformation object</returns>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static DriverInformation GetDriverInformation(string printerName)
      {
         // Opens the printer with use access and reads level-3 driver data in two calls; the first
         // call's result is ignored and only its size output is kept. DriverInformation is built
         // while the buffer is still allocated. Any failure is logged and rethrown as PSException
         // naming printerName.
         try
         {
            using (var printerHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_USE))
            {
               uint expectedBufferSize;
               // Make the first call to GetPrinterDriver to get the size of the needed buffer
               using (var allocHandle = new SafeLocalAllocHandle())
               {
                  NativeMethods.GetPrinterDriver(printerHandle, null, DriverInformationLevel, allocHandle, 0, out expectedBufferSize);
               }

               // Make a second call to GetPrinterDriver to get the actual data we want with the correctly allocated buffer
               using (var allocHandle = SafeLocalAllocHandle.Allocate((int)expectedBufferSize, LocalAllocFlags.LMEM_FIXED))
               {
                  uint bufferSize;
                  if (!NativeMethods.GetPrinterDriver(printerHandle, null,DriverInformationLevel, allocHandle, expectedBufferSize, out bufferSize))
                  {
                     throw new Win32Exception(Marshal.GetLastWin32Error());
                  }
                  return new DriverInformation(allocHandle);
               }
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToGetDriverInformation, printerName, exception.Message), exception);
         }
      }

      #endregion

      /// <summary>
      /// Parses the active struct's comma-separated port string once and caches the list. The
      /// cached instance is what callers receive, so changes to it are what SetPortNames writes
      /// back on save. "LPT1:,FILE:" gives two entries, an empty string gives one empty entry, and
      /// spaces around commas are kept.
      /// </summary>
      private IList<String> GetPortNames()
      {
         // Use the portNames variable as a whole to handle just 
         // one acquire, and not reset anything on subsequent calls.
         if (portNames == null)
         {
             portNames = new List<string>();
            if (PrinterInformationLevel5 == printerInfoLevel)
            {
                portNames.AddRange(printerInfo5.pPortName.Split(new[]{','}));
            }
            else
            {
                portNames.AddRange(printerInfo2.pPortName.Split(new[]{','}));
            }
         }

         return portNames;
      }

      /// <summary>
      /// Returns a <see cref="PrinterInformation"/> object for the provided printer name
      /// </summary>
      /// <param name="printerName">The printer to look up</param>
      /// <returns>Printer information</returns>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static PrinterInformation GetPrinterInformation(String printerName)
      {
         // Loads level 5; properties that need level-2 fields promote the record on first use.
         return new PrinterInformation(printerName, PrinterInformationLevel5);
      }

      /// <summary>
      /// Wraps an already open handle without disposing it, so the caller keeps ownership.
      /// </summary>
      internal static PrinterInformation GetPrinterInformation(SafePrinterHandle printerHandle, int infoLevel)
      {
         return new PrinterInformation(printerHandle, infoLevel);
      }

      /// <summary>
      /// Stores a level-2 record and empties the level-5 struct. When the record names a printer,
      /// it also points a new PrinterSettings at that printer, so a later save can supply its
      /// device mode.
      /// </summary>
      private void Initialize(NativeMethods.PRINTER_INFO_2 printerInfo)
      {
         printerInfo2 = printerInfo;

         //clear the level 5 info
         printerInfo5 = new NativeMethods.PRINTER_INFO_5();

         //init printerSettings
         if(!String.IsNullOrEmpty(printerInfo.pPrinterName))
         {
             printerSettings = new PrinterSettings();
             printerSettings.PrinterName = printerInfo.pPrinterName;
         }
            
         //clear unmanaged pointers
         printerInfo2.pDevMode = IntPtr.Zero;
         printerInfo2.pSecurityDescriptor = IntPtr.Zero;

         printerInfoLevel = PrinterInformationLevel2;
      }

      /// <summary>
      /// Stores a level-5 record and empties the level-2 struct; printerSettings is left as it was.
      /// </summary>
      private void Initialize(NativeMethods.PRINTER_INFO_5 printerInfo)
      {
         //clear the level 2 info
         printerInfo2 = new NativeMethods.PRINTER_INFO_2();

         //init level 5
         printerInfo5 = printerInfo;
         printerInfoLevel = PrinterInformationLevel5;
      }

      #region Initializers

      /// <summary>
      /// Failures opening or reading the printer are logged and rethrown as PSException naming
      /// printerName.
      /// </summary>
      private void Initialize(String printerName, Int32 infoLevel)
      {
         try
         {
            using (var printerHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_USE))
            {
               this.Initialize(printerHandle, infoLevel);
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture, 
                SR.ErrorUnableToGetPrinterInformation, printerName, exception.Message), exception);
         }
      }

      /// <summary>
      /// Calls GetPrinter twice. The first call's result is ignored and only requiredSize is used
      /// to size the second buffer. A failure of the second call throws with the last Win32 error.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      private void Initialize(SafePrinterHandle printerHandle, Int32 infoLevel)
      {
          uint requiredSize;
         using (var allocHandle = new SafeLocalAllocHandle())
         {
            NativeMethods.GetPrinter(printerHandle, infoLevel, allocHandle, 0, out requiredSize);
         }

         using (var allocHandle = SafeLocalAllocHandle.Allocate((int)requiredSize, LocalAllocFlags.LMEM_FIXED))
         {
            uint bufferSize;
            if (!NativeMethods.GetPrinter(printerHandle, infoLevel, allocHandle, requiredSize, out bufferSize))
            {
               throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            this.Initialize(allocHandle, infoLevel);
         }
      }

      /// <summary>
      /// Copies the struct out of the buffer inside the AccessSafeHandle callback. Levels other
      /// than 2 and 5 throw NotSupportedException, and a false result from AccessSafeHandle throws
      /// PSException.
      /// </summary>
      private void Initialize(SafeLocalAllocHandle printerInfoBuffer, Int32 infoLevel)
      {
         var scopeCorrect = true;
         switch (infoLevel)
         {
         case PrinterInformationLevel2:
            scopeCorrect = Misc.AccessSafeHandle(printerInfoBuffer, (handle) => this.Initialize((NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(handle, typeof(NativeMethods.PRINTER_INFO_2))));
            break;

         case PrinterInformationLevel5:
            scopeCorrect = Misc.AccessSafeHandle(printerInfoBuffer, (handle) => this.Initialize((NativeMethods.PRINTER_INFO_5)Marshal.PtrToStructure(handle, typeof(NativeMethods.PRINTER_INFO_5))));
            break;

         default:
            throw new NotSupportedException();
         }

         if (!scopeCorrect)
         {
            throw new PSException(SR.CouldNotAccessPrinterInformationBuffer);
         }
      }

      #endregion Initializers

      #region Printer Information status

      /// <summary>
      /// Opens the name with read access without throwing, then loads the opened printer at level
      /// 2. The name is accepted only if it matches, ignoring case, the record's qualified name
      /// when it contains a backslash, or its unqualified name otherwise. For example, \\srv\Laser1
      /// is valid when the record's qualified name is also \\srv\Laser1, but a name that opens and
      /// resolves to a printer whose unqualified name differs is not.
      /// </summary>
      public static bool IsValidPrinter(string printerName)
      {
         SafePrinterHandle printerHandle;
         int lastError;
         var isValid = PrinterInformation.OpenPrinterInternal(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_READ, out printerHandle, out lastError);
         if (isValid && (null != printerHandle))
         {
            // Check to see if the printer name is just the printer part of a different qualified printer name
            var thePrinterInformation = PrinterInformation.GetPrinterInformation(printerHandle, PrinterInformationLevel2);
            string checkName;
            if (printerName.Contains("\\"))
            {
               checkName = thePrinterInformation.QualifiedPrinterName;
            }
            else
            {
               checkName = thePrinterInformation.UnqualifiedPrinterName;
            }
            isValid = String.Equals(checkName, printerName, StringComparison.CurrentCultureIgnoreCase);
            // The record is fully loaded in its constructor, so the handle is no longer needed
            // once the names have been compared.
            printerHandle.Dispose();
         }
         Log.ReportDebug(ImportanceLevel.Routine + 5, "[PrinterInformation.IsValidPrinter] The printer '{0}' is {1}.",
            printerName, isValid ? "valid" : "invalid");
         return isValid;
      }

      /// <summary>
      /// Lists only printers on the local machine.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static ICollection<PrinterInformation> ListLocalPrinterInformation(ListPrinterOptions options, 
         ListPrinterInformationErrorHandler printerErrorHandler)
      {
         return PrinterInformation.ListPrinterInformation(NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL, null, options, printerErrorHandler);
      }

      /// <summary>
      /// Adds the current user's connections to remote printers to the local list.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static ICollection<PrinterInformation> ListLocalAndPrinterConnections(ListPrinterOptions options,
         ListPrinterInformationErrorHandler printerErrorHandler)
      {
         return PrinterInformation.ListPrinterInformation(
            NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS,
            null, options, printerErrorHandler);
      }

      /// <summary>
      /// On a cluster server, gathers the ports of each cluster network name that runs a spooler,
      /// addressed as \\name; elsewhere the list is empty.
      /// </summary>
      public static IList<PortInformation> ListClusterPorts()
      {
         List<PortInformation> portInformation = new List<PortInformation>();
         if (ClusterInformation.IsClusterServer)
         {
            ClusterInformation clusterInformation = new ClusterInformation();
            foreach (string networkName in clusterInformation.ClusterNetworkNamesWithSpooler)
            {
               portInformation.AddRange(PrinterInformation.ListPorts("\\\\" + networkName));
            }
         }
         return portInformation;
      }

      public static IList<PortInformation> ListPorts()
      {
          return ListPorts(null);
      }

      /// <summary>
      /// A null serverName enumerates the local machine's ports. Level-2 port records are fetched
      /// in two calls, and a size of 0 after the first call means there are no ports, giving an
      /// empty list. Failures are wrapped in PSException without being logged.
      /// </summary>
      public static IList<PortInformation> ListPorts(string serverName)
      {
         try
         {
            uint requiredSize = 0;
            uint portsReturned = 0;
             using (var allocHandle = new SafeLocalAllocHandle())
             {
                 NativeMethods.EnumPorts(serverName, PrinterInformationLevel2, allocHandle, 0, out requiredSize, out portsReturned);
             }

            if (0 == requiredSize)
            {
               return new List<PortInformation>();
            }

            using (var allocHandle = SafeLocalAllocHandle.Allocate((int) requiredSize, LocalAllocFlags.LMEM_FIXED))
            {
               var enumResult = NativeMethods.EnumPorts(serverName, PrinterInformationLevel2, allocHandle, requiredSize, out requiredSize, out portsReturned);
               if (!enumResult)
               {
                  throw new Win32Exception(Marshal.GetLastWin32Error());
               }
               var portInfoList = new List<PortInformation>((Int32) portsReturned);
               var scopeCorrect = Misc.AccessSafeHandle(allocHandle, (handle) =>
               {
                  for (var index = 0; index < portsReturned; index++)
                  {
                     // Entries are contiguous PORT_INFO_2 structs, so entry index starts at index
                     // times the struct size. Its strings are copied into each PortInformation
                     // while the buffer is alive.
                     var currentPtr = (IntPtr) ((long) handle + (index*Marshal.SizeOf(typeof (NativeMethods.PORT_INFO_2))));
                     var portInfo = (NativeMethods.PORT_INFO_2) Marshal.PtrToStructure(currentPtr, typeof (NativeMethods.PORT_INFO_2));
                     portInfoList.Add(new PortInformation
                     {
                        PortName = portInfo.pPortName,
                        Description = portInfo.pDescription,
                        MonitorName = portInfo.pMonitorName
                     });
                  }
               });
               if (false == scopeCorrect)
               {
                  throw new PSException(SR.CouldNotAccessPortInformationBuffer);
               }
               return portInfoList;
            }
         }
         catch (Exception exception)
         {
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToListPrinterPorts, exception.Message), exception);
         }
      }

      /// <summary>
      /// Combining LOCAL with NAME and a server name lists the printers on serverName, which is
      /// used as given, for example \\srv.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static ICollection<PrinterInformation> ListRemotePrinterInformation(String serverName, ListPrinterOptions options, 
         ListPrinterInformationErrorHandler printerErrorHandler)
      {
         return PrinterInformation.ListPrinterInformation(
            NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_NAME,
            serverName, options, printerErrorHandler);
      }

      /// <summary>
      /// Combines the remote listings of every cluster network name that runs a spooler, each
      /// prefixed with two backslashes, so NODE1 becomes \\NODE1. On a non-cluster machine the
      /// result is empty.
      /// </summary>
      public static ICollection<PrinterInformation> ListClusterPrinterInformation(ListPrinterOptions options,
         ListPrinterInformationErrorHandler printerErrorHandler)
      {
         List<PrinterInformation> printerInformationCollection = new List<PrinterInformation>();
         if (ClusterInformation.IsClusterServer)
         {
            ClusterInformation clusterInformation = new ClusterInformation();
            foreach (string networkName in clusterInformation.ClusterNetworkNamesWithSpooler)
            {
               string networkPath = "\\\\" + networkName;
               printerInformationCollection.AddRange(ListRemotePrinterInformation(networkPath, options, printerErrorHandler));
            }
         }
         return printerInformationCollection;
      }

      /// <summary>
      /// Enumerates level-5 records in two calls and builds one PrinterInformation per entry,
      /// filtered by options. A first-call size of 0 and the ErrorInvalidName failure both give an
      /// empty list. Any other failure, and any exception the handler rethrows, surfaces as
      /// PSException.
      /// </summary>
      internal static ICollection<PrinterInformation> ListPrinterInformation(NativeMethods.PrinterEnumFlags flags, 
         string serverName, ListPrinterOptions options, ListPrinterInformationErrorHandler printerErrorHandler)
      {
         if (null == printerErrorHandler)
            throw new ArgumentNullException("printerErrorHandler");

         try
         {
            uint requiredSize;
            using (var allocHandle = new SafeLocalAllocHandle())
            {
               uint printersReturned;
               NativeMethods.EnumPrinters(flags, serverName, PrinterInformationLevel5, allocHandle, 0, out requiredSize, out printersReturned);
            }

            if (0 == requiredSize)
            {
               return new List<PrinterInformation>();
            }

            using (var allocHandle = SafeLocalAllocHandle.Allocate((int) requiredSize, LocalAllocFlags.LMEM_FIXED))
            {
               uint printersReturned;
               var enumResult = NativeMethods.EnumPrinters(flags, serverName, PrinterInformationLevel5, allocHandle, requiredSize,
                  out requiredSize, out printersReturned);
               if (!enumResult)
               {
                  var errorCode = Marshal.GetLastWin32Error();
                  // An unreachable or unknown server is logged as a warning instead of failing the
                  // whole listing, so the cluster loop can carry on with its other nodes.
                  if (ErrorInvalidName == errorCode)
                  {
                     Log.ReportWarning("[PrinterInformation.ListPrinterInformation] Unable to open spooler process on {0}.", serverName);
                     return new List<PrinterInformation>();
                  }
                  throw new Win32Exception(errorCode);
               }
               var printerInfoList = new List<PrinterInformation>((int) printersReturned);

               var scopeCorrect = Misc.AccessSafeHandle(allocHandle, (handle) =>
               {
                  for (var index = 0; index < printersReturned; index++)
                  {
                     var currentPtr = (IntPtr) ((long) handle + (index*Marshal.SizeOf(typeof (NativeMethods.PRINTER_INFO_5))));
                     // Nullable so the error handler can name the printer when its struct was read
                     // before the failure, falling back to the unknown-printer text otherwise.
                     NativeMethods.PRINTER_INFO_5? printer = null;
                     try
                     {
                        printer = (NativeMethods.PRINTER_INFO_5)Marshal.PtrToStructure(currentPtr, typeof(NativeMethods.PRINTER_INFO_5));
                        var pi = new PrinterInformation(printer.Value);
                        // With options equal to None no entry is added and the listing is empty;
                        // every other value runs the filters below.
                        if (null != pi && ElteLix.Library.ListPrinterOptions.None != options)
                        {
                           // Reading DriverName promotes the record to level 2, which reopens the
                           // printer by name. If that fails, the exception goes to
                           // printerErrorHandler and this printer is skipped. The driver name is
                           // compared case-insensitively with one fixed name.
                           var suppressPrintersByExclusionDriver = pi.DriverName.Equals(
                               "TP Output Gateway", StringComparison.OrdinalIgnoreCase);
                           // Each Include/Exclude pair admits its printers only when the Include
                           // flag is set and the Exclude flag is clear, so Exclude wins when both
                           // are set.
                           var includeVMWarePrinters =
                               ((options & ElteLix.Library.ListPrinterOptions.IncludeVMWareRedirected) != 0) &&
                               ((options & ElteLix.Library.ListPrinterOptions.ExcludeVMWareRedirected) == 0);
                           var isTerminalServicesRedirected = 
                               (pi.Attributes & PrinterAttributes.TerminalServer) != 0;
                           var includeTerminalServicesRedirected =
                               ((options & ElteLix.Library.ListPrinterOptions.IncludeTerminalServicesRedirected) != 0) &&
                               ((options & ElteLix.Library.ListPrinterOptions.ExcludeTerminalServicesRedirected) == 0);
                           // A printer is kept unless it is terminal-services redirected without
                           // that inclusion, or uses the fixed driver without the other inclusion.
                           // For example, a redirected printer with only
                           // IncludeTerminalServicesRedirected set is kept, but with its Exclude
                           // flag also set it is dropped.
                           if((!isTerminalServicesRedirected || includeTerminalServicesRedirected) && (!suppressPrintersByExclusionDriver || includeVMWarePrinters))
                           {
                              printerInfoList.Add(pi);
                           }
                        }
                     }
                     catch (Exception exception)
                     {
                        printerErrorHandler(serverName, (printer.HasValue ? printer.Value.pPrinterName : SR.UnknownPrinter), exception);
                     }
                  }
               });
               if (false == scopeCorrect)
               {
                  throw new PSException(SR.CouldNotAccessPrinterInformationBuffer);
               }
               return printerInfoList;
            }
         }
         catch (Exception exception)
         {
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToListLocalPrinters, exception.Message), exception);
         }
      }

        /// <summary>
        /// Handler that discards per-printer failures, so the listing continues without those
        /// printers.
        /// </summary>
        public static void ListPrinterInformationErrorDoNothing(string serverName, string printerName, Exception exception)
        {
        }
   
        /// <summary>
        /// Logs the printer, the server (or this machine's name when serverName is empty) and the
        /// trimmed message, and the listing then continues.
        /// </summary>
        public static void ListPrinterInformationErrorLogException(string serverName, string printerName, Exception exception)
        {
            Log.ReportError("[PrinterInformation.ListPrinterInformation] {0}", string.Format(CultureInfo.CurrentCulture, SR.ErrorListPrinterInformationFailed,
                printerName, !string.IsNullOrEmpty(serverName) ? serverName : Environment.MachineName, exception.Message.Trim()));
        }

        /// <summary>
        /// Logs as the logging handler does and then rethrows, which ends the listing;
        /// ListPrinterInformation wraps the exception in PSException.
        /// </summary>
        public static void ListPrinterInformationErrorThrowException(string serverName, string printerName, Exception exception)
        {
            ListPrinterInformationErrorLogException(serverName, printerName, exception);
            throw exception;
        }

      /// <summary>
      /// Fills all three cached names once. The raw and qualified names start as the record's
      /// printer name, and the unqualified one has any server prefix stripped. When the name has no
      /// backslash and the machine is not a cluster server, the qualified name is built from the
      /// server name or, if there is none, this machine's name. For example, Laser1 with no server
      /// name on a machine named HOST becomes \\HOST\Laser1.
      /// </summary>
      private void LoadQualifiedAndUnqualifiedPrinterNames()
      {
         if (null == unqualifiedPrinterName)
         {
            if (5 == printerInfoLevel)
            {
               unqualifiedPrinterName = StripServerPrefix(printerInfo5.pPrinterName);
               qualifiedPrinterName = printerInfo5.pPrinterName;
               rawPrinterName = printerInfo5.pPrinterName;
            }
            else
            {
               unqualifiedPrinterName = StripServerPrefix(printerInfo2.pPrinterName);
               qualifiedPrinterName = printerInfo2.pPrinterName;
               rawPrinterName = printerInfo2.pPrinterName;
            }
            if (!qualifiedPrinterName.Contains(@"\") && !ClusterInformation.IsClusterServer)
            {
               // ServerName promotes to level 2, so it is read from a copy to leave this
               // instance's level and structs unchanged.
               var rawServerName = new PrinterInformation(this).ServerName;
               var qualifiedServerName = !String.IsNullOrEmpty(rawServerName) ? rawServerName : @"\\" + Environment.MachineName;
               qualifiedPrinterName = qualifiedServerName + @"\" + unqualifiedPrinterName;
            }
         }
      }

      /// <summary>
      /// Gets a handle to the specified printer
      /// </summary>
      /// <remarks>
      /// This handle needs to be closed by the caller to free up the printer
      /// </remarks>
      public static SafePrinterHandle OpenPrinter(string printerName)
      {
         return OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_ADMINISTER);
      }

      /// <summary>
      /// Uses the first port, or null when there are none, together with the record's server name.
      /// Reading ServerName may promote the record to level 2.
      /// </summary>
      public XcvPrinterPort OpenXcvPort()
      {
         var portNames = PortNames;
         var portName = (portNames.Count > 0) ? portNames[0] : null;
         return new XcvPrinterPort(ServerName, portName);
      }

      /// <summary>
      /// Loads the printer at level 5 by name and opens the port of that record.
      /// </summary>
      public static XcvPrinterPort OpenXcvPort(string printerName)
      {
         var thePrinterInformation = GetPrinterInformation(printerName);
         return thePrinterInformation.OpenXcvPort();
      }

      /// <summary>
      /// Throws a Win32Exception with the error captured right after the open when it fails.
      /// Otherwise the caller owns the returned handle.
      /// </summary>
      internal static SafePrinterHandle OpenPrinter(string printerName, NativeMethods.OpenPrinterAccessMask? desiredAccess)
      {
         SafePrinterHandle printerHandle;
         int lastError;
         if (!OpenPrinterInternal(printerName, desiredAccess, out printerHandle, out lastError))
         {
            throw new Win32Exception(lastError);
         }
         return printerHandle;
      }

      /// <summary>
      /// Reports success and the last Win32 error instead of throwing, so IsValidPrinter can test a
      /// name without catching exceptions. A null desiredAccess leaves DesiredAccess at its default
      /// of zero. The error is read immediately after the call, before any other interop can
      /// overwrite it.
      /// </summary>
      private static bool OpenPrinterInternal(string printerName, NativeMethods.OpenPrinterAccessMask? desiredAccess,
         out SafePrinterHandle safeHandle, out int lastError)
      {
         var printerDefaults = new NativeMethods.PRINTER_DEFAULTS();
         if (desiredAccess != null)
         {
            printerDefaults.DesiredAccess = desiredAccess.Value;
         }
         var result = NativeMethods.OpenPrinter(printerName, out safeHandle, ref printerDefaults);
         lastError = Marshal.GetLastWin32Error();
         return result;
      }

      public void Pause()
      {
         CommandPrinter(NativeMethods.PrinterCommand.PRINTER_CONTROL_PAUSE);
      }

      private void PromoteToPrinterInfo2()
      {
         // If the existing PrinterInformation is at level5, and has a valid (not null or empty) PrinterName, 
         // but does not already have a valid (not null or empty) PrinterName at level2, 
         // re-initialize the PrinterInformation at level PrinterInformationLevel2 for the existing printer name. 
         if ((PrinterInformationLevel2 != printerInfoLevel) &&
               !String.IsNullOrEmpty(printerInfo5.pPrinterName) &&
               String.IsNullOrEmpty(printerInfo2.pPrinterName))
         {
            // Initialize at level 2 empties printerInfo5, so the level-5 values are saved first.
            // Attribute or port edits made while at level 5 are kept this way.
            var temp = printerInfo5;
            // Reopens the printer by name with use access; a failure throws PSException out of
            // whichever property triggered the promotion.
            Initialize(printerInfo5.pPrinterName, PrinterInformationLevel2);
            // have to reassign these two values, since they can't be
            // collected as part of the PrinterName property initialization
            printerInfo2.Attributes = temp.Attributes;
            printerInfo2.pPortName = temp.pPortName;
         }
      }

      public void Purge()
      {
         CommandPrinter(NativeMethods.PrinterCommand.PRINTER_CONTROL_PURGE);
      }

      public void Resume()
      {
         CommandPrinter(NativeMethods.PrinterCommand.PRINTER_CONTROL_RESUME);
      }

      /// <summary>
      /// Writes the cached record back under the name held in the active struct. Other edits stay
      /// local until this runs; status, commands and printer data are the exceptions, as they go
      /// straight to the spooler.
      /// </summary>
      public void Save()
      {
         SetPrinterInformation(InternalPrinterName, this);
      }

      /// <summary>
      /// Joins the cached list with commas into both structs, so a save at either level carries it;
      /// the list LPT1:, FILE: becomes LPT1:,FILE:.
      /// </summary>
      private void SetPortNames()
      {
         if (null != portNames && portNames.Count > 0)
         {
             var portNameArray = Misc.CollectionToArray(portNames);
             printerInfo2.pPortName = String.Join(",", portNameArray);
            printerInfo5.pPortName = printerInfo2.pPortName;
         }

         // If not, we just ignore them and pass through last read values for modification.
      }

      /// <summary>
      /// Opens printerName with administer access, pushes the port list into the structs and calls
      /// SetPrinter at the record's active level. At level 2 the device mode from printerSettings
      /// is attached for the duration of the call. Any failure is logged and rethrown as
      /// PSException naming printerName.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static void SetPrinterInformation(String printerName, PrinterInformation printerInformation)
      {
         if (null == printerInformation)
            throw new ArgumentNullException("printerInformation");

         try
         {
            using (var printerHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_ADMINISTER))
            {
               printerInformation.SetPortNames();
               if (PrinterInformationLevel5 == printerInformation.printerInfoLevel)
               {
                  if (!NativeMethods.SetPrinter(printerHandle, PrinterInformationLevel5, ref printerInformation.printerInfo5, NativeMethods.PrinterCommand.None))
                  {
                     throw new Win32Exception(Marshal.GetLastWin32Error());
                  }
               }
               else
               {
                  // If the printerSettings object has an associated printer name, get the SafeGlobalLockHandle for it. 
                  IDisposable devModeOwner = null;
                  if (null != printerInformation.printerSettings && !String.IsNullOrEmpty(printerInformation.printerSettings.PrinterName))
                  {
                     var devModeHandle = NativeMethods.PrinterSettingsToDevModePtr(printerInformation.printerSettings);
                     devModeOwner = devModeHandle;
                     // The device-mode pointer is valid only while devModeHandle is alive, so
                     // it is disposed only after SetPrinter has run.
                     Misc.AccessSafeHandle(devModeHandle, (handle) => printerInformation.printerInfo2.pDevMode = handle);
                  }
                  try
                  {
                     if (false == NativeMethods.SetPrinter(printerHandle, PrinterInformationLevel2, ref printerInformation.printerInfo2,
                        NativeMethods.PrinterCommand.None))
                     {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                     }
                  }
                  finally
                  {
                     // Cleared before the device-mode handle is freed, so the cached struct keeps
                     // no pointer to released memory even when SetPrinter throws.
                     printerInformation.printerInfo2.pDevMode = IntPtr.Zero;
                     if (null != devModeOwner)
                     {
                        devModeOwner.Dispose();
                     }
                  }
               }
            }
         }
         catch (Exception exception)
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture, SR.ErrorUnableToSetPrinterInformation, 
                printerName, exception.Message), exception);
         }
      }

      /// <summary>
      /// Sends the status to the spooler, then mirrors it into the cached level-2 struct so Status
      /// reads it back without a reload; a level-5 record has no status field to update.
      /// </summary>
      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public void SetStatus(PrinterStatus status)
      {
          SetStatus(InternalPrinterName, status);
         if (printerInfoLevel == PrinterInformationLevel2)
         {
            printerInfo2.Status = (uint)status;
         }
      }

      [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
      public static void SetStatus(String printerName, PrinterStatus status)
      {
         try {
         using (var printerHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_ADMINISTER))
         {
            // Level 0 with the set-status command carries the status value itself in the pointer
            // argument rather than a buffer.
            if (!NativeMethods.SetPrinter(printerHandle, 0, new IntPtr((int)status), NativeMethods.PrinterCommand.PRINTER_CONTROL_SET_STATUS))
            {
               throw new Win32Exception(Marshal.GetLastWin32Error());
            }
         }
         } catch (Exception exception) 
         {
            Log.ReportException(exception);
            throw new PSException(String.Format(CultureInfo.CurrentCulture,
                SR.ErrorUnableToSetPrinterStatus, printerName, exception.Message), exception);
         }
      }

      /// <summary>
      /// Keeps the text after the last backslash: \\srv\Laser1 becomes Laser1, and a name without a
      /// backslash is returned unchanged.
      /// </summary>
      private static string StripServerPrefix(String rawName)
      {
         var backslash = rawName.LastIndexOf('\\');
         if (0 > backslash)
         {
            return rawName;
         }
         return rawName.Substring(backslash + 1);
      }

      #endregion Printer Information status

      #endregion methods

      #region Properties

      /// <summary>
      /// Reads from the active struct. The setter writes both structs, so the value survives
      /// PromoteToPrinterInfo2 and is saved at either level.
      /// </summary>
      public PrinterAttributes Attributes
      {
         get
         {
            if (5 == printerInfoLevel)
            {
               return (PrinterAttributes)printerInfo5.Attributes;
            }
            return (PrinterAttributes)printerInfo2.Attributes;
         }
         set
         {
            this.printerInfo2.Attributes = (uint)value;
            this.printerInfo5.Attributes = (uint)value;
         }
      }

      /// <summary>
      /// Gets the average number of pages the printer can print per minute
      /// </summary>
      public Int32 AveragePagesPerMinute
      {
         get
         {
            PromoteToPrinterInfo2();
            return (Int32)printerInfo2.AveragePPM;
         }
      }

      public Boolean ColorCapable
      {
         get
         {
            if (colorCapable == null)
            {
               using (var allocHandle = new SafeLocalAllocHandle())
               {
                  var result = NativeMethods.DeviceCapabilities(InternalPrinterName, null, NativeMethods.DeviceCapability.DC_COLORDEVICE, allocHandle,
                     IntPtr.Zero);

                  // Only a return of 1 counts as color. Any other result, including a failure, is
                  // cached as false for the object's lifetime.
                  colorCapable = result == 1;
               }
            }
            return colorCapable.Value;
         }
      }

      public String Comment
      {
         // Like the other level-2 properties, reading or setting promotes first, so the first
         // access may reopen the printer and can throw. Setters change only the cached struct
         // until Save runs.
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pComment;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.pComment = value;
         }
      }

      public String DataType
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pDatatype;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.pDatatype = value;
         }
      }

      /// <summary>
      /// Gets and sets the default priority of the printer
      /// </summary>
      public Int32 DefaultPriority
      {
         get
         {
            PromoteToPrinterInfo2();
            return (Int32)printerInfo2.DefaultPriority;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.DefaultPriority = (uint)value;
         }
      }

      public String DriverName
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pDriverName;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.pDriverName = value;
         }
      }

      /// <summary>
      /// Gets the number of print jobs currently waiting in the spool process
      /// </summary>
      public Int32 JobCount
      {
         // The count comes from the level-2 load and is not refreshed on later reads.
         get
         {
            PromoteToPrinterInfo2();
            return (Int32) printerInfo2.cJobs;
         }
      }

      /// <summary>
      /// Returns the name exactly as held in the active struct, without qualification; it is null
      /// when no record is loaded.
      /// </summary>
      private String InternalPrinterName
      {
         get
         {
            if (5 == printerInfoLevel)
            {
               return printerInfo5.pPrinterName;
            }
            return printerInfo2.pPrinterName;
         }
      }

      public String Location
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pLocation;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.pLocation = value;
         }
      }

      /// <summary>
      /// The printer's default print processor parameters.
      /// </summary>
      public String Parameters
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pParameters;
         }
         set
         {
             PromoteToPrinterInfo2();
             printerInfo2.pParameters = value;
         }
      }

      /// <summary>
      /// Gets the list of ports the printer supports
      /// </summary>
      public IList<String> PortNames
      {
          get
          {
              return GetPortNames();
          }
      }

      [Obsolete("Used only to allow the profiler uninstaller to reference this property in a replaced assembly")]
      public String PrinterName
      {
         get { return UnqualifiedPrinterName; }
      }

      public String UnqualifiedPrinterName
      {
         get
         {
            LoadQualifiedAndUnqualifiedPrinterNames();
            return unqualifiedPrinterName;
         }
      }

      public String RawPrinterName
      {
         get
         {
            LoadQualifiedAndUnqualifiedPrinterNames();
            return rawPrinterName;
         }
      }

      /// <summary>
      /// Promotes first, because outside the default constructor only a level-2 load creates the
      /// PrinterSettings for a named printer.
      /// </summary>
      public PrinterSettings PrinterSettings
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerSettings;
         }
      }

      public String PrintProcessor
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pPrintProcessor;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.pPrintProcessor = value;
         }
      }

      public Int32 Priority
      {
         get
         {
            PromoteToPrinterInfo2();
            return (Int32) printerInfo2.Priority;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.Priority = (uint)value;
         }
      }

      public String QualifiedPrinterName
      {
         get
         {
            LoadQualifiedAndUnqualifiedPrinterNames();
            return qualifiedPrinterName;
         }
      }

      public String SeparatorFileName
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pSepFile;
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.pSepFile = value;
         }
      }

      public String ServerName
      {
         get
         {
            // The result can be empty for a local printer; LoadQualifiedAndUnqualifiedPrinterNames
            // then falls back to the machine name.
            PromoteToPrinterInfo2();
            return printerInfo2.pServerName;
         }
      }

      public String ShareName
      {
         get
         {
            PromoteToPrinterInfo2();
            return printerInfo2.pShareName;
         }
      }

      /// <summary>
      /// Looks for the printer's own SpoolDirectory value under the root key, falls back to
      /// DefaultSpoolDirectory under PrinterDriverData, and returns null when neither exists.
      /// </summary>
      public String SpoolDirectory
      {
          get
          {
              var spoolDirectory = ReadStringPrinterData(@"\", PrinterSpoolDirectoryValue);
              if (String.IsNullOrEmpty(spoolDirectory))
              {
                  spoolDirectory = ReadStringPrinterData(PrinterDriverDataKey, SpoolerDefaultSpoolDirectoryValue);
              }
              return spoolDirectory;
          }
      }

      /// <summary>
      /// Stored in minutes, so 540 reads back as 9 hours. The setter truncates fractions, so 90.5
      /// minutes is saved as 90.
      /// </summary>
      public TimeSpan StartTime
      {
         get
         {
            PromoteToPrinterInfo2();
            return TimeSpan.FromMinutes(printerInfo2.StartTime);
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.StartTime = (uint)value.TotalMinutes;
         }
      }

      public PrinterStatus Status
      {
         get
         {
            PromoteToPrinterInfo2();
            return (PrinterStatus) printerInfo2.Status;
         }
         // Sends the status at once through SetStatus rather than waiting for Save. Promoting
         // first means the cached level-2 status is updated too.
         set
         {
            PromoteToPrinterInfo2();
            SetStatus(value);
         }
      }

      /// <summary>
      /// Uses the same minute storage and truncation as StartTime.
      /// </summary>
      public TimeSpan UntilTime
      {
         get
         {
            PromoteToPrinterInfo2();
            return TimeSpan.FromMinutes(printerInfo2.UntilTime);
         }
         set
         {
            PromoteToPrinterInfo2();
            printerInfo2.UntilTime = (uint)value.TotalMinutes;
         }
      }

      #endregion
   }
}
