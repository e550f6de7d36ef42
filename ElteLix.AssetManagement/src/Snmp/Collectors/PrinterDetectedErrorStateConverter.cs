namespace ElteLix.AssetManagement.Snmp.Collectors
{
    using static ElteLix.AssetManagement.Collectors.AssetDataEnums;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Snmp;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.AssetDataCollectorProfile;
    using ElteLix.AssetManagement.Interfaces;
    using System;
    using System.Xml.Linq;

    /// <summary>
    ///  Meant to be used along the Printer.Subunit.CersState OID, this converter takes the CERS state and converts it into one of more enumeration members found in AssetDataEnums.PrinterDetectedErrorStates
    /// </summary>
    public class PrinterDetectedErrorStateConverter : ISnmpVariableConverter, IXmlDocumentation
    {
        #region Public
        /// <summary>
        /// Gets the singleton instance of the <see cref="PrinterDetectedErrorStateConverter"/>.
        /// </summary>
        public static PrinterDetectedErrorStateConverter Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Gets the <see cref="Type"/> of the object returned by converting a variable using this converter.
        /// </summary>
        public Type Type
        {
            get
            {
                return typeof(PrinterDetectedErrorState);
            }
        }
        /// <summary>
        /// Converts the specified <see cref="Variable"/> to a value of type <see cref="Type"/>.
        /// </summary>
        /// <param name="variable">The variable.</param>
        /// <returns>The converted variable or NULL.</returns>
        public object Convert(Variable variable)
        {
            if (variable.Data.TypeCode == SnmpType.OctetString)
            {
                var bytes = variable.Data.As<OctetString>().GetRaw();
                if (bytes != null)
                {
                    UInt32 originatorRaw = 0;
                    //if there are two bytes
                    if (bytes.Length >= 2)
                    {
                        // The first two bytes form a big-endian 16-bit value; for example bytes
                        // 0x12 0x34 give 0x1234, and any bytes after the second are ignored.
                        originatorRaw = System.Convert.ToUInt32(bytes[0]) << 8 | System.Convert.ToUInt32(bytes[1]);
                    }
                    //if there is one byte
                    else if (bytes.Length == 1)
                    {
                        // A single byte is treated as the high byte, so 0x80 becomes 0x8000 and
                        // the flag positions match the two-byte case.
                        originatorRaw = System.Convert.ToUInt32(bytes[0]) << 8;
                    }

                    // The lowest bit is cleared before the cast, so it never shows up as a flag in
                    // the result.
                    return (PrinterDetectedErrorState)(originatorRaw & 0xfffffffe);
                }

            }
            // Non-octet-string data and a null byte array both map to NotAssigned, never to null.
            return PrinterDetectedErrorState.NotAssigned;
        }
        #endregion

        #region XML Documentation
        /// <summary>
        /// Gets a concrete documentation element overriden by all diverging classes
        /// </summary>
        /// <returns>A structured element containing additional information about the class, method and usage of a given type</returns>
        public XElement XmlDocumentation
        {
            get
            {
                const String description = "Convert the SNMP value into a value which represents any (or multiples) of the following values: {0}";
                // OR-ing the flags makes String.Format list every member name in the documentation
                // text.
                var members = PrinterDetectedErrorState.LowPaper
                              | PrinterDetectedErrorState.NoPaper
                              | PrinterDetectedErrorState.LowToner
                              | PrinterDetectedErrorState.NoToner
                              | PrinterDetectedErrorState.DoorOpen
                              | PrinterDetectedErrorState.Jammed
                              | PrinterDetectedErrorState.Offline
                              | PrinterDetectedErrorState.ServiceRequested
                              | PrinterDetectedErrorState.InputTrayMissing
                              | PrinterDetectedErrorState.OutputTrayMissing
                              | PrinterDetectedErrorState.MarkerSupplyMissing
                              | PrinterDetectedErrorState.OutputNearFull
                              | PrinterDetectedErrorState.OutputFull
                              | PrinterDetectedErrorState.InputTrayEmpty
                              | PrinterDetectedErrorState.OverduePreventMaint;

                return new XElement("Comment", String.Format(description, members));
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Created once when the type is initialized; Instance always returns this same object.
        /// </summary>
        private static PrinterDetectedErrorStateConverter instance = new PrinterDetectedErrorStateConverter();
        #endregion
    }
}
