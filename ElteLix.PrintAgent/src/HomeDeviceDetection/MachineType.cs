using System;
using System.Linq;
using System.Management;

namespace ElteLix.PrintAgent.HomeDeviceDetection
{
    /// <summary>
    /// Caches the chassis type read from WMI for the rest of the process.
    /// </summary>
    static class MachineType
    {
        static bool refreshed;

        static MachineChassis ChassisType = MachineChassis.Unknown;

        static void RefreshInfo()
        {
            // refreshed is set only after a successful read. Failure paths leave it false, so a
            // later call can query again.
            if (!refreshed)
            {
                try
                {
                    using (var enclosureQuery =
                        new ManagementObjectSearcher("select * from Win32_SystemEnclosure"))
                    using (var enclosures = enclosureQuery.Get())
                    {
                        var enclosureEnumerator = enclosures.GetEnumerator();
                        // Only the first enclosure returned by the query is read.
                        enclosureEnumerator.MoveNext();

                        using (var enclosure = (ManagementObject)enclosureEnumerator.Current)
                        {
                            // Only the first entry of ChassisTypes decides the chassis type.
                            var chassisTypes = (ushort[])enclosure.GetPropertyValue("ChassisTypes");
                            if (chassisTypes.Length > 0)
                            {                               
                                    // Mobile computers give type 8, 9, 10, or 14, desktops give 3-7,13,15,16.
                                    // Values outside those ranges indicate unknown, or perhaps server hardware.
                                    // See http://technet.microsoft.com/library/cc196064.aspx for a list & description
                                    ChassisType = (MachineChassis)chassisTypes[0];
                            }
                            else
                            {                                
                                    // An empty ChassisTypes array counts as a desktop.
                                    ChassisType = MachineChassis.Desktop;
                            }
                            

                            refreshed = true;
                        }
                    }
                }
                catch (ManagementException)
                {
                    // WMI query failed for one of a multitude of reasons; the chassis stays
                    // unknown, so the next IsMobilePc call queries WMI again.
                    ChassisType = MachineChassis.Unknown;
                }
                catch (Exception)
                {
                    // Any other failure leaves Unknown, so the next IsMobilePc call queries WMI
                    // again.
                    ChassisType = MachineChassis.Unknown;
                }
            }
        }

        /// <summary>
        /// Values follow the WMI ChassisTypes numbering from 1 and are cast straight from it, so
        /// the order must not change: Other 1, Unknown 2, Desktop 3, Portable 8, Laptop 9, Notebook
        /// 10, Handheld 11, SubNotebook 14, SealedCasePc 24.
        /// </summary>
        public enum MachineChassis
        {
            Other = 0x01,
            Unknown,
            Desktop,
            LowProfileDesktop,
            PizzaBox,
            MiniTower,
            Tower,
            Portable,
            Laptop,
            Notebook,
            Handheld,
            DockingStation,
            AllInOne,
            SubNotebook,
            SpaceSaving,
            LunchBox,
            MainSystemChassis,
            ExpansionChassis,
            SubChassis,
            BusExpansionChassis,
            PeripheralChassis,
            StorageChassis,
            RackMountChassis,
            SealedCasePc,
        }

        public static bool IsMobilePc()
        {
            // Unknown doubles as "not read yet". A machine that reports Unknown (2), or whose WMI
            // query failed, queries WMI on every call.
            if (ChassisType == MachineChassis.Unknown)
                RefreshInfo();

            // Mobile means chassis type 8, 9, 10, 11 or 14.
            return new[]
            {
                MachineChassis.Portable, 
                MachineChassis.Laptop, 
                MachineChassis.Notebook, 
                MachineChassis.Handheld, 
                MachineChassis.SubNotebook,
            }.Contains(ChassisType);
        }
    }
}
