/*
 * Works out the running Windows platform, product SKU, service pack, terminal-services suite flag
 * and WOW64 state through native calls exposed by NativeMethods. The first read of any cached
 * property calls RefreshInfo. RefreshInfo fills all the static fields from one GetVersionEx call
 * plus GetProductInfo and IsWow64Process, then sets refreshed so later reads reuse the cached
 * values. Version numbers are not cached: OSMajorVersion and its siblings read
 * Environment.OSVersion on every access. RefreshWin32NtPlatformTypeInfo combines those numbers
 * with the product type and suite mask from the GetVersionEx structure.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ElteLix.Library
{
  /// <summary>
  /// All members are static, so the cached values are shared by every caller in the process.
  /// </summary>
  public static class PCInfo
  {
    /// <summary>
    /// These are compared against dwPlatformId; only WIN32_WINDOWS and WIN32_NT have their own
    /// cases, so WIN32s and any other id fall to Unknown.
    /// </summary>
    private const int VER_PLATFORM_WIN32s = 0;
    private const int VER_PLATFORM_WIN32_WINDOWS = 1;
    private const int VER_PLATFORM_WIN32_NT = 2;
    /// <summary>
    /// These are compared against wProductType; in the NT 6.x branches any value other than
    /// workstation, including domain controller, selects the server variant.
    /// </summary>
    private const int VER_NT_WORKSTATION = 1;
    private const int VER_NT_DOMAIN_CONTROLLER = 2;
    private const int VER_NT_SERVER = 3;
    private const int SM_SERVERR2 = 89;
    private const uint VER_SERVER_NT = 0x80000000;
    private const uint VER_WORKSTATION_NT = 0x40000000;
    /// <summary>
    /// These are bits of wSuiteMask; only TERMINAL and PERSONAL are tested in this class.
    /// </summary>
    private const int VER_SUITE_SMALLBUSINESS = 0x00000001;
    private const int VER_SUITE_ENTERPRISE = 0x00000002;
    private const int VER_SUITE_BACKOFFICE = 0x00000004;
    private const int VER_SUITE_COMMUNICATIONS = 0x00000008;
    private const int VER_SUITE_TERMINAL = 0x00000010;
    private const int VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020;
    private const int VER_SUITE_EMBEDDEDNT = 0x00000040;
    private const int VER_SUITE_DATACENTER = 0x00000080;
    private const int VER_SUITE_SINGLEUSERTS = 0x00000100;
    private const int VER_SUITE_PERSONAL = 0x00000200;
    private const int VER_SUITE_BLADE = 0x00000400;
    private const int VER_SUITE_EMBEDDED_RESTRICTED = 0x00000800;
    private const int VER_SUITE_SECURITY_APPLIANCE = 0x00001000;
    private const int VER_SUITE_STORAGE_SERVER = 0x00002000;
    private const int VER_SUITE_COMPUTE_SERVER = 0x00004000;

    /// <summary>
    /// SuppressMessage is conditional on CODE_ANALYSIS, so the define at the top of the file is
    /// what keeps these attributes in the build.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public enum OSPlatform
    {
      /// <summary>
      /// Unknown (0) is the default of PlatformType and the result for a failed GetVersionEx or an
      /// unmatched version pair.
      /// </summary>
      Unknown = 0,
      Win9X,
      WinNT,
      Win2K,
      WinXP,
      WinServer2K3,
      WinVista,
      WinServer2K8,
      Win7,
      WinServer2K8R2,
      Win8,
      WinServer2012,
      Win81,
      WinServer2012R2,
      Win10,
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public enum OSProduct
    {
      /// <summary>
      /// Values line up with the integer codes from GetProductInfo so a code can be cast directly.
      /// HyperV ends the implicit run at 42, which leaves 43 to 46 and 0x32 to 0x41 without names;
      /// StarterE restarts the run at 0x42, through UltimateE at 71.
      /// </summary>
      Undefined = 0,
      Ultimate = 1,
      HomeBasic,
      HomePremium,
      Enterprise,
      HomeBasicN,
      Business,
      StandardServer,
      DatacenterServer,
      SmallBusinessServer,
      EnterpriseServer,
      Starter,
      DatacenterServerCore,
      StandardServerCore,
      EnterpriseServerCore,
      EnterpriseServerIA64,
      BusinessN,
      WebServer,
      ClusterServer,
      HomeServer,
      StorageExpressServer,
      StorageStandardServer,
      StorageWorkgroupServer,
      StorageEnterpriseServer,
      ServerForSmallBusiness,
      SmallBusinessServerPremium,
      HomePremuimN,
      EnterpriseN,
      UltimateN,
      WebServerCore,
      MediumBusinessServerManagement,
      MediumBusinessServerSecurity,
      MediumBusinessServerPrime,
      SmallBusinessServerPrime,
      HomePremiumServer,
      ServerForSmallBusinessV,
      StandardServerV,
      DataCenterServerV,
      EnterpriseServerV,
      DataCenterServerCodeV,
      StandardServerCoreV,
      EnterpriseServerCodeV,
      HyperV,
      StarterN = 0x2F,
      Professional = 0x30,
      ProfessionalN = 0x31,
      StarterE = 0x42,
      HomeBasicE,
      HomePremiumE,
      ProfessionalE,
      EnterpriseE,
      UltimateE
    }

    /// <summary>
    /// RefreshInfo sets this at its end, including on its early failure path, so later reads skip
    /// RefreshInfo; nothing in this class resets it.
    /// </summary>
    private static bool refreshed = false;
    /// <summary>
    /// Taken from the VER_SUITE_TERMINAL bit of wSuiteMask: a mask of 0x0110 gives 0x0110 &amp;
    /// 0x0010 = 0x0010, so true, while a mask of 0x0100 gives false.
    /// </summary>
    private static bool isTerminalServiceInstalled = false;

    #region Operating system info and caching

    /// <summary>
    /// Written by RefreshInfo or RefreshWin32NtPlatformTypeInfo and read through OSPlatformType.
    /// </summary>
    private static OSPlatform PlatformType;
    private static OSProduct productType;            // Retail Operating System Product SKU
    private static bool isProcessWow64 = false;      // Refreshed when executing 32 bits binary in 64bit OS(Wow64)
    /// <summary>
    /// Holds wServicePackMajor, for example 1 when Service Pack 1 is reported, and stays 0 if
    /// GetVersionEx fails.
    /// </summary>
    private static int servicePackMajor = 0;         // Service Pack (CSDVersion)

    /// <summary>
    /// Determines whether the current process is a 32-bit process running on a 64-bit system.
    /// </summary>
    /// <returns>
    /// If the function succeeds and the process is a 32-bit process running on a 64-bit system, the value returned is true;
    /// otherwise, the value returned is false.
    /// </returns> 
    /// <remarks>
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms684139%28v=vs.85%29.aspx
    /// </remarks>
    private static bool GetIsWow64Process()
    {
      try
      {
        bool isWow64 = false;
        // A false return from the API is treated as "not WOW64" rather than reported as an error.
        if (!NativeMethods.IsWow64Process(NativeMethods.GetCurrentProcess(), ref isWow64))
        {
          return false; // Error occurs
        }

        return isWow64;
      }
      catch (EntryPointNotFoundException)
      {
        // This exception is raised when the native export is missing, and that case is also
        // reported as not WOW64.
        return false;
      }
    }

    /// <summary>
    /// This function returns the information about the product type based on the specified operating system version information.
    /// </summary>    
    /// <param name="osvi">The operating system version information.</param>
    /// <returns>The product type, or <see cref="OSProduct.Undefined"/> if it cannot be determined.</returns>
    private static OSProduct GetProductInfo(NativeMethods.OSVERSIONINFOEX osvi)
    {
      OSProduct productType = OSProduct.Undefined;
      int osProductType = 0;
      // The product query runs only for major version 6 or later; earlier versions keep Undefined.
      // The integer is cast without a range check, so 0x30 becomes Professional while 0x35 becomes
      // an unnamed enum value.
      if (6 <= osvi.dwMajorVersion)
      {
        if (NativeMethods.GetProductInfo(
            osvi.dwMajorVersion, osvi.dwMinorVersion, osvi.wServicePackMajor,
            osvi.wServicePackMinor, out osProductType))
        {
          productType = (OSProduct)osProductType;
        }
      }

      return productType;
    }

    /// <summary>
    /// Not cached. An 8-byte IntPtr means a 64-bit process and therefore a 64-bit OS; otherwise a
    /// 32-bit process under WOW64 also implies one. A 32-bit process on 32-bit Windows gets false
    /// from both checks.
    /// </summary>
    public static bool Is64BitOS()
    {
      return (IntPtr.Size == 8 || GetIsWow64Process());
    }

    private static void RefreshInfo()
    {
      NativeMethods.OSVERSIONINFOEX osVersionInfo = new NativeMethods.OSVERSIONINFOEX();
      // The size must be set before GetVersionEx, which uses it to tell the extended structure
      // from the shorter one.
      osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

      // On failure only PlatformType is set. The WOW64 flag, product, service pack and terminal
      // flag keep their defaults, and refreshed is still set, so the query is not retried.
      if (!NativeMethods.GetVersionEx(ref osVersionInfo))
      {
        PlatformType = OSPlatform.Unknown;
        refreshed = true;
        return;
      }

      // Did install Terminal Services?
      isTerminalServiceInstalled = (osVersionInfo.wSuiteMask & VER_SUITE_TERMINAL) == VER_SUITE_TERMINAL;

      // Only the 9x and NT families get a detailed platform type; the WIN32s id and unrecognised
      // ids become Unknown.
      switch (osVersionInfo.dwPlatformId)
      {
        // Win9x family  
        case VER_PLATFORM_WIN32_WINDOWS:
          PlatformType = OSPlatform.Win9X;
          break;

        // NT, XP, etc.
        case VER_PLATFORM_WIN32_NT:
          RefreshWin32NtPlatformTypeInfo(osVersionInfo);
          break;

        default:
          PlatformType = OSPlatform.Unknown;
          break;
      }

      // This runs for every platform id, because GetIsWow64Process turns a failure or a missing
      // API into false.
      isProcessWow64 = GetIsWow64Process();
      productType = GetProductInfo(osVersionInfo);

      servicePackMajor = osVersionInfo.wServicePackMajor;
      refreshed = true;
    }

    /// <summary>
    /// Checks run from the oldest version to the newest, and each match returns at once. For
    /// example, 6.1 with wProductType 3 yields WinServer2K8R2, and 6.4 matches no branch and yields
    /// Unknown.
    /// </summary>
    [SuppressMessage("Microsoft.Globalization", "CA1302:DoNotHardcodeLocaleSpecificStrings", MessageId = "WinNT")]
    private static void RefreshWin32NtPlatformTypeInfo(NativeMethods.OSVERSIONINFOEX osVersionInfo)
    {
      // WinNT 3.51, NT4
      if (OSMajorVersion <= 4)
      {
        // Covers every major version up to 4, 3.x included.
        PlatformType = OSPlatform.WinNT;
        return;
      }

      // Windows 2000 (NT 5.0),
      if ((OSMajorVersion == 5) && (OSMinorVersion == 0))
      {
        PlatformType = OSPlatform.Win2K;
        return;
      }

      // Windows XP (NT 5.1)
      if ((OSMajorVersion == 5) && (OSMinorVersion == 1))
      {
        PlatformType = OSPlatform.WinXP;
        return;
      }

      // Windows Server 2003 family.
      if ((OSMajorVersion == 5) && (OSMinorVersion == 2))
      {
        // Major 5, minor 2 is reported as WinXP when the personal suite bit is set or the product
        // type is workstation; otherwise it is WinServer2K3.
        if (((osVersionInfo.wSuiteMask & VER_SUITE_PERSONAL) > 0)
          || (osVersionInfo.wProductType == VER_NT_WORKSTATION))
        {
          PlatformType = OSPlatform.WinXP;
        }
        else
        {
          PlatformType = OSPlatform.WinServer2K3;
        }
        return;
      }

      // Windows Vista or Windows Server 2008
      if ((OSMajorVersion == 6) && (OSMinorVersion == 0))
      {
        // The platform is chosen by product type alone, so a domain controller counts as server.
        PlatformType = (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                           ? OSPlatform.WinVista
                           : OSPlatform.WinServer2K8;
        return;
      }
      // Windows 7 or Windows Server 2008 R2
      else if ((OSMajorVersion == 6) && (OSMinorVersion == 1))
      {
        PlatformType = (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                           ? OSPlatform.Win7
                           : OSPlatform.WinServer2K8R2;
        return;
      }
      // Windows 8 or Windows Server 2012
      else if ((OSMajorVersion == 6) && (OSMinorVersion == 2))
      {
        PlatformType = (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                           ? OSPlatform.Win8
                           : OSPlatform.WinServer2012;
        return;

      }
      // Windows 8.1 or Windows Server 2012 R2
      else if ((OSMajorVersion == 6) && (OSMinorVersion == 3))
      {
        PlatformType = (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                           ? OSPlatform.Win81
                           : OSPlatform.WinServer2012R2;
        return;
      }
      // Windows 10 or Windows Server 2016
      else if ((OSMajorVersion == 10) && (OSMinorVersion == 0))
      {
        // Major 10, minor 0 maps to Win10 whatever the product type, so server editions also
        // report Win10.
        PlatformType = OSPlatform.Win10;
        return;
      }

      // Reached by any major/minor pair not matched above, such as 6.4 or majors 7 to 9.
      PlatformType = OSPlatform.Unknown;
    }

    /// <summary>
    /// Each cached property triggers RefreshInfo on its first read, and whichever property is read
    /// first fills all the cached fields.
    /// </summary>
    public static bool IsProcessWow64
    {
      get
      {
        if (!refreshed)
        {
          RefreshInfo();
        }
        return isProcessWow64;
      }
    }

    public static OSPlatform OSPlatformType
    {
      get
      {
        if (!refreshed)
        {
          RefreshInfo();
        }
        return PlatformType;
      }
    }

    public static bool IsTerminalServiceInstalled
    {
      get
      {
        if (!refreshed)
        {
          RefreshInfo();
        }
        return isTerminalServiceInstalled;
      }
    }

    public static OSProduct OSProductType
    {
      get
      {
        if (!refreshed)
        {
          RefreshInfo();
        }
        return productType;
      }
    }

    /// <summary>
    /// Read from Environment.OSVersion on every access, independent of the GetVersionEx structure.
    /// </summary>
    public static int OSMajorVersion
    {
      get { return Environment.OSVersion.Version.Major; }
    }

    public static int OSMinorVersion
    {
      get { return Environment.OSVersion.Version.Minor; }
    }

    public static int OSBuildVersion
    {
      get { return Environment.OSVersion.Version.Build; }
    }

    public static int OSRevisionVersion
    {
      get { return Environment.OSVersion.Version.Revision; }
    }

    /// <summary>
    /// Only the major service pack number is kept; the minor part is discarded.
    /// </summary>
    public static int OSServicePack
    {
      get
      {
        if (!refreshed)
        {
          RefreshInfo();
        }
        return servicePackMajor;
      }
    }

    #endregion
  }
}
