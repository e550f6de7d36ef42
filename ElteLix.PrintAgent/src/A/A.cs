/*
 * Declares a long run of sealed classes that all have the same shape. Each class holds one
 * internal static readonly field Y, set to a new instance of that same class, and has no other
 * members. The instances carry no data, so they differ only in their runtime type and their
 * reference identity. No class in this file refers to another. No call order is needed, because
 * each Y is created by its own class's type initialization when code first uses it.
 */
namespace A
{
    /// <summary>
    /// No constructor is declared, so the compiler supplies a public parameterless one. The class
    /// is internal, so any code in the assembly can still write new UYP(). That makes Y a shared
    /// instance, not the only possible one, and a test such as x == UYP.Y is true only for
    /// references that came from Y.
    /// </summary>
    sealed class UYP
    {
        /// <summary>
        /// Because the field is static readonly, the static initializer assigns it once and
        /// ordinary code cannot assign it again. The runtime runs that initializer at most once,
        /// even when several threads reach the class at the same moment, so every reader sees the
        /// same reference.
        /// </summary>
        internal static readonly UYP Y = new UYP();
    }

    sealed class UZ
    {
        /// <summary>
        /// This class has no explicit static constructor, so the runtime may run this initializer
        /// at any point up to the first read of Y, not necessarily at that read. That makes no
        /// difference here, because constructing an object with no fields and an empty constructor
        /// has no side effect anyone could observe.
        /// </summary>
        internal static readonly UZ Y = new UZ();
    }

    /// <summary>
    /// Equals, GetHashCode, ToString and the == operator are not overridden. Equality is therefore
    /// reference equality and the hash code is identity based. ToString returns the full type name,
    /// so UZF.Y.ToString() gives "A.UZF".
    /// </summary>
    sealed class UZF
    {
        internal static readonly UZF Y = new UZF();
    }

    /// <summary>
    /// The class is sealed, so a check such as obj is UZP matches only objects whose runtime type
    /// is exactly UZP. A type test and a comparison with Y agree on the kind of value, though the
    /// type test alone does not tell which instance it is.
    /// </summary>
    sealed class UZP
    {
        internal static readonly UZP Y = new UZP();
    }

    /// <summary>
    /// V and its siblings here derive only from object and implement no interface. A variable that
    /// must hold instances of more than one of these classes has to be typed as object, and
    /// assigning V.Y to a VA variable does not compile.
    /// </summary>
    sealed class V
    {
        /// <summary>
        /// The static type of Y is its declaring class, so V.Y.GetType() equals typeof(V). A type
        /// pattern or a switch arm on V therefore selects this instance without a cast.
        /// </summary>
        internal static readonly V Y = new V();
    }

    /// <summary>
    /// An instance has no instance fields, so there is nothing to mutate. It can be passed between
    /// threads without locking, although it still occupies its own small heap object.
    /// </summary>
    sealed class VA
    {
        internal static readonly VA Y = new VA();
    }

    sealed class VAF
    {
        internal static readonly VAF Y = new VAF();
    }

    /// <summary>
    /// Declaration order in this file has no effect on initialization. Each class is initialized on
    /// its own when first used, so reading VB.Y never causes VA.Y, VBF.Y or any other neighbour to
    /// be created.
    /// </summary>
    sealed class VB
    {
        internal static readonly VB Y = new VB();
    }

    sealed class VBF
    {
        internal static readonly VBF Y = new VBF();
    }

    sealed class VC
    {
        internal static readonly VC Y = new VC();
    }

    sealed class VCF
    {
        internal static readonly VCF Y = new VCF();
    }

    sealed class VD
    {
        internal static readonly VD Y = new VD();
    }

    sealed class VDF
    {
        internal static readonly VDF Y = new VDF();
    }

    sealed class VE
    {
        internal static readonly VE Y = new VE();
    }

    sealed class VEF
    {
        internal static readonly VEF Y = new VEF();
    }

    sealed class VEP
    {
        internal static readonly VEP Y = new VEP();
    }

    sealed class VF
    {
        internal static readonly VF Y = new VF();
    }

    sealed class VFF
    {
        internal static readonly VFF Y = new VFF();
    }

    sealed class VFP
    {
        internal static readonly VFP Y = new VFP();
    }

    /// <summary>
    /// When used as a dictionary or set key, an instance hashes and compares by identity. VG.Y and
    /// a separately constructed new VG() are therefore two distinct keys, and looking one up never
    /// finds the other.
    /// </summary>
    sealed class VG
    {
        internal static readonly VG Y = new VG();
    }

    sealed class VGF
    {
        internal static readonly VGF Y = new VGF();
    }

    sealed class VH
    {
        internal static readonly VH Y = new VH();
    }

    sealed class VHF
    {
        internal static readonly VHF Y = new VHF();
    }

    sealed class VI
    {
        internal static readonly VI Y = new VI();
    }

    sealed class VIF
    {
        internal static readonly VIF Y = new VIF();
    }

    sealed class VIP
    {
        internal static readonly VIP Y = new VIP();
    }

    sealed class VJ
    {
        internal static readonly VJ Y = new VJ();
    }

    sealed class VJF
    {
        internal static readonly VJF Y = new VJF();
    }

    sealed class VJP
    {
        internal static readonly VJP Y = new VJP();
    }

    /// <summary>
    /// Y is a readonly field, not a compile-time constant, so it cannot appear as a case label, an
    /// optional-parameter default or an attribute argument. A switch has to use the type pattern,
    /// or compare with VK.Y in a when clause.
    /// </summary>
    sealed class VK
    {
        internal static readonly VK Y = new VK();
    }

    sealed class VKF
    {
        internal static readonly VKF Y = new VKF();
    }

    sealed class VKP
    {
        internal static readonly VKP Y = new VKP();
    }

    sealed class VL
    {
        internal static readonly VL Y = new VL();
    }

    sealed class VLF
    {
        internal static readonly VLF Y = new VLF();
    }

    sealed class VLP
    {
        internal static readonly VLP Y = new VLP();
    }

    sealed class VM
    {
        internal static readonly VM Y = new VM();
    }

    sealed class VMF
    {
        internal static readonly VMF Y = new VMF();
    }

    sealed class VMP
    {
        internal static readonly VMP Y = new VMP();
    }

    sealed class VN
    {
        internal static readonly VN Y = new VN();
    }

    sealed class VNF
    {
        internal static readonly VNF Y = new VNF();
    }

    sealed class VO
    {
        internal static readonly VO Y = new VO();
    }

    sealed class VOF
    {
        internal static readonly VOF Y = new VOF();
    }

    sealed class VP
    {
        internal static readonly VP Y = new VP();
    }

    sealed class VPF
    {
        internal static readonly VPF Y = new VPF();
    }

    sealed class VPP
    {
        internal static readonly VPP Y = new VPP();
    }

    sealed class VQ
    {
        internal static readonly VQ Y = new VQ();
    }

    sealed class VQF
    {
        internal static readonly VQF Y = new VQF();
    }

    sealed class VR
    {
        internal static readonly VR Y = new VR();
    }

    sealed class VRF
    {
        internal static readonly VRF Y = new VRF();
    }

    sealed class VRP
    {
        internal static readonly VRP Y = new VRP();
    }

    sealed class VS
    {
        internal static readonly VS Y = new VS();
    }

    sealed class VSF
    {
        internal static readonly VSF Y = new VSF();
    }

    sealed class VSP
    {
        internal static readonly VSP Y = new VSP();
    }

    sealed class VT
    {
        internal static readonly VT Y = new VT();
    }

    sealed class VTF
    {
        internal static readonly VTF Y = new VTF();
    }

    sealed class VTP
    {
        internal static readonly VTP Y = new VTP();
    }

    sealed class VU
    {
        internal static readonly VU Y = new VU();
    }

    sealed class VUF
    {
        internal static readonly VUF Y = new VUF();
    }

    sealed class VUP
    {
        internal static readonly VUP Y = new VUP();
    }

    /// <summary>
    /// A field, array element or parameter default of type VV starts as null, not as VV.Y. Code
    /// that needs the shared instance must read Y explicitly, and code that receives a VV must
    /// still allow for null.
    /// </summary>
    sealed class VV
    {
        internal static readonly VV Y = new VV();
    }

    sealed class VVF
    {
        internal static readonly VVF Y = new VVF();
    }

    sealed class VVP
    {
        internal static readonly VVP Y = new VVP();
    }

    sealed class VW
    {
        internal static readonly VW Y = new VW();
    }

    sealed class VWF
    {
        internal static readonly VWF Y = new VWF();
    }

    sealed class VX
    {
        internal static readonly VX Y = new VX();
    }

    sealed class VXF
    {
        internal static readonly VXF Y = new VXF();
    }

    sealed class VXP
    {
        internal static readonly VXP Y = new VXP();
    }

    sealed class VYF
    {
        internal static readonly VYF Y = new VYF();
    }

    sealed class VYP
    {
        internal static readonly VYP Y = new VYP();
    }

    sealed class VZ
    {
        internal static readonly VZ Y = new VZ();
    }

    sealed class VZF
    {
        internal static readonly VZF Y = new VZF();
    }

    sealed class VZP
    {
        internal static readonly VZP Y = new VZP();
    }

    /// <summary>
    /// The field is internal, so only code in this assembly, or in an assembly it declares as a
    /// friend, can read W.Y. The class itself has no access modifier, which makes it internal as
    /// well.
    /// </summary>
    sealed class W
    {
        internal static readonly W Y = new W();
    }

    sealed class WA
    {
        internal static readonly WA Y = new WA();
    }

    sealed class WAF
    {
        internal static readonly WAF Y = new WAF();
    }

    sealed class WB
    {
        internal static readonly WB Y = new WB();
    }

    sealed class WBF
    {
        internal static readonly WBF Y = new WBF();
    }

    sealed class WC
    {
        internal static readonly WC Y = new WC();
    }

    sealed class WCF
    {
        internal static readonly WCF Y = new WCF();
    }

    sealed class WD
    {
        internal static readonly WD Y = new WD();
    }

    sealed class WDF
    {
        internal static readonly WDF Y = new WDF();
    }

    sealed class WEF
    {
        internal static readonly WEF Y = new WEF();
    }

    sealed class WEP
    {
        internal static readonly WEP Y = new WEP();
    }

    sealed class WF
    {
        internal static readonly WF Y = new WF();
    }

    sealed class WFF
    {
        internal static readonly WFF Y = new WFF();
    }

    sealed class WFP
    {
        internal static readonly WFP Y = new WFP();
    }

    sealed class WG
    {
        internal static readonly WG Y = new WG();
    }

    sealed class WGF
    {
        internal static readonly WGF Y = new WGF();
    }

    sealed class WGP
    {
        internal static readonly WGP Y = new WGP();
    }

    sealed class WH
    {
        internal static readonly WH Y = new WH();
    }

    sealed class WHF
    {
        internal static readonly WHF Y = new WHF();
    }

    sealed class WI
    {
        internal static readonly WI Y = new WI();
    }

    sealed class WIF
    {
        internal static readonly WIF Y = new WIF();
    }

    sealed class WIP
    {
        internal static readonly WIP Y = new WIP();
    }

    sealed class WJ
    {
        internal static readonly WJ Y = new WJ();
    }

    sealed class WJF
    {
        internal static readonly WJF Y = new WJF();
    }

    sealed class WJP
    {
        internal static readonly WJP Y = new WJP();
    }

    sealed class WK
    {
        internal static readonly WK Y = new WK();
    }

    sealed class WKF
    {
        internal static readonly WKF Y = new WKF();
    }

    sealed class WKP
    {
        internal static readonly WKP Y = new WKP();
    }

    sealed class WL
    {
        internal static readonly WL Y = new WL();
    }

    sealed class WLF
    {
        internal static readonly WLF Y = new WLF();
    }

    sealed class WLP
    {
        internal static readonly WLP Y = new WLP();
    }

    sealed class WM
    {
        internal static readonly WM Y = new WM();
    }

    sealed class WMF
    {
        internal static readonly WMF Y = new WMF();
    }

    sealed class WMP
    {
        internal static readonly WMP Y = new WMP();
    }

    sealed class WN
    {
        internal static readonly WN Y = new WN();
    }

    sealed class WNF
    {
        internal static readonly WNF Y = new WNF();
    }

    sealed class WO
    {
        internal static readonly WO Y = new WO();
    }

    sealed class WOF
    {
        internal static readonly WOF Y = new WOF();
    }

    sealed class WP
    {
        internal static readonly WP Y = new WP();
    }

    sealed class WPF
    {
        internal static readonly WPF Y = new WPF();
    }

    sealed class WPP
    {
        internal static readonly WPP Y = new WPP();
    }

    sealed class WQ
    {
        internal static readonly WQ Y = new WQ();
    }

    sealed class WQF
    {
        internal static readonly WQF Y = new WQF();
    }

    sealed class WQP
    {
        internal static readonly WQP Y = new WQP();
    }

    sealed class WR
    {
        internal static readonly WR Y = new WR();
    }

    sealed class WRF
    {
        internal static readonly WRF Y = new WRF();
    }

    sealed class WRP
    {
        internal static readonly WRP Y = new WRP();
    }

    sealed class WS
    {
        internal static readonly WS Y = new WS();
    }

    sealed class WSF
    {
        internal static readonly WSF Y = new WSF();
    }

    sealed class WT
    {
        internal static readonly WT Y = new WT();
    }

    sealed class WTF
    {
        internal static readonly WTF Y = new WTF();
    }

    sealed class WTP
    {
        internal static readonly WTP Y = new WTP();
    }

    sealed class WU
    {
        internal static readonly WU Y = new WU();
    }

    sealed class WUF
    {
        internal static readonly WUF Y = new WUF();
    }

    sealed class WUP
    {
        internal static readonly WUP Y = new WUP();
    }

    sealed class WV
    {
        internal static readonly WV Y = new WV();
    }

    sealed class WVF
    {
        internal static readonly WVF Y = new WVF();
    }

    sealed class WVP
    {
        internal static readonly WVP Y = new WVP();
    }

    sealed class WW
    {
        internal static readonly WW Y = new WW();
    }

    sealed class WWF
    {
        internal static readonly WWF Y = new WWF();
    }

    sealed class WX
    {
        internal static readonly WX Y = new WX();
    }

    sealed class WXF
    {
        internal static readonly WXF Y = new WXF();
    }

    sealed class WXP
    {
        internal static readonly WXP Y = new WXP();
    }

    sealed class WYF
    {
        internal static readonly WYF Y = new WYF();
    }

    sealed class WYP
    {
        internal static readonly WYP Y = new WYP();
    }

    sealed class WZ
    {
        internal static readonly WZ Y = new WZ();
    }

    sealed class WZF
    {
        internal static readonly WZF Y = new WZF();
    }

    sealed class WZP
    {
        internal static readonly WZP Y = new WZP();
    }

    /// <summary>
    /// Because the class declares no members beyond Y, any behaviour tied to X lives in code that
    /// tests for this type or this instance. Nothing in the class enforces how that code uses it.
    /// </summary>
    sealed class X
    {
        internal static readonly X Y = new X();
    }

    sealed class XA
    {
        internal static readonly XA Y = new XA();
    }

    sealed class XAF
    {
        internal static readonly XAF Y = new XAF();
    }

    sealed class XB
    {
        internal static readonly XB Y = new XB();
    }

    sealed class XBF
    {
        internal static readonly XBF Y = new XBF();
    }

    sealed class XC
    {
        internal static readonly XC Y = new XC();
    }

    sealed class XCF
    {
        internal static readonly XCF Y = new XCF();
    }

    sealed class XD
    {
        internal static readonly XD Y = new XD();
    }

    sealed class XDF
    {
        internal static readonly XDF Y = new XDF();
    }

    sealed class XE
    {
        internal static readonly XE Y = new XE();
    }

    sealed class XEF
    {
        internal static readonly XEF Y = new XEF();
    }

    sealed class XEP
    {
        internal static readonly XEP Y = new XEP();
    }

    sealed class XF
    {
        internal static readonly XF Y = new XF();
    }

    sealed class XFF
    {
        internal static readonly XFF Y = new XFF();
    }

    sealed class XFP
    {
        internal static readonly XFP Y = new XFP();
    }

    sealed class XG
    {
        internal static readonly XG Y = new XG();
    }

    sealed class XGF
    {
        internal static readonly XGF Y = new XGF();
    }

    sealed class XH
    {
        internal static readonly XH Y = new XH();
    }

    sealed class XHF
    {
        internal static readonly XHF Y = new XHF();
    }

    sealed class XI
    {
        internal static readonly XI Y = new XI();
    }

    sealed class XIF
    {
        internal static readonly XIF Y = new XIF();
    }

    sealed class XIP
    {
        internal static readonly XIP Y = new XIP();
    }

    sealed class XJ
    {
        internal static readonly XJ Y = new XJ();
    }

    sealed class XJF
    {
        internal static readonly XJF Y = new XJF();
    }

    sealed class XJP
    {
        internal static readonly XJP Y = new XJP();
    }

    sealed class XK
    {
        internal static readonly XK Y = new XK();
    }

    sealed class XKF
    {
        internal static readonly XKF Y = new XKF();
    }

    sealed class XKP
    {
        internal static readonly XKP Y = new XKP();
    }

    sealed class XL
    {
        internal static readonly XL Y = new XL();
    }

    sealed class XLF
    {
        internal static readonly XLF Y = new XLF();
    }

    sealed class XLP
    {
        internal static readonly XLP Y = new XLP();
    }

    sealed class XM
    {
        internal static readonly XM Y = new XM();
    }

    sealed class XMF
    {
        internal static readonly XMF Y = new XMF();
    }

    sealed class XMP
    {
        internal static readonly XMP Y = new XMP();
    }

    sealed class XN
    {
        internal static readonly XN Y = new XN();
    }

    sealed class XNF
    {
        internal static readonly XNF Y = new XNF();
    }

    sealed class XO
    {
        internal static readonly XO Y = new XO();
    }

    sealed class XOF
    {
        internal static readonly XOF Y = new XOF();
    }

    sealed class XOP
    {
        internal static readonly XOP Y = new XOP();
    }

    sealed class XP
    {
        internal static readonly XP Y = new XP();
    }

    sealed class XPF
    {
        internal static readonly XPF Y = new XPF();
    }

    sealed class XPP
    {
        internal static readonly XPP Y = new XPP();
    }

    sealed class XQ
    {
        internal static readonly XQ Y = new XQ();
    }

    sealed class XQF
    {
        internal static readonly XQF Y = new XQF();
    }

    sealed class XQP
    {
        internal static readonly XQP Y = new XQP();
    }

    sealed class XR
    {
        internal static readonly XR Y = new XR();
    }

    sealed class XRF
    {
        internal static readonly XRF Y = new XRF();
    }

    sealed class XRP
    {
        internal static readonly XRP Y = new XRP();
    }

    sealed class XSF
    {
        internal static readonly XSF Y = new XSF();
    }

    sealed class XSP
    {
        internal static readonly XSP Y = new XSP();
    }

    sealed class XT
    {
        internal static readonly XT Y = new XT();
    }

    sealed class XTF
    {
        internal static readonly XTF Y = new XTF();
    }

    sealed class XTP
    {
        internal static readonly XTP Y = new XTP();
    }

    sealed class XU
    {
        internal static readonly XU Y = new XU();
    }

    sealed class XUF
    {
        internal static readonly XUF Y = new XUF();
    }

    sealed class XUP
    {
        internal static readonly XUP Y = new XUP();
    }

    sealed class XV
    {
        internal static readonly XV Y = new XV();
    }

    sealed class XVF
    {
        internal static readonly XVF Y = new XVF();
    }

    sealed class XVP
    {
        internal static readonly XVP Y = new XVP();
    }

    sealed class XW
    {
        internal static readonly XW Y = new XW();
    }

    sealed class XWF
    {
        internal static readonly XWF Y = new XWF();
    }

    sealed class XX
    {
        internal static readonly XX Y = new XX();
    }

    sealed class XXF
    {
        internal static readonly XXF Y = new XXF();
    }

    sealed class XXP
    {
        internal static readonly XXP Y = new XXP();
    }

    sealed class XYF
    {
        internal static readonly XYF Y = new XYF();
    }

    sealed class XYP
    {
        internal static readonly XYP Y = new XYP();
    }

    sealed class XZ
    {
        internal static readonly XZ Y = new XZ();
    }

    sealed class XZF
    {
        internal static readonly XZF Y = new XZF();
    }

    sealed class XZP
    {
        internal static readonly XZP Y = new XZP();
    }

    sealed class YA
    {
        internal static readonly YA Y = new YA();
    }

    sealed class YAF
    {
        internal static readonly YAF Y = new YAF();
    }

    sealed class YB
    {
        internal static readonly YB Y = new YB();
    }

    sealed class YBF
    {
        internal static readonly YBF Y = new YBF();
    }

    sealed class YC
    {
        internal static readonly YC Y = new YC();
    }

    sealed class YCF
    {
        internal static readonly YCF Y = new YCF();
    }

    sealed class YD
    {
        internal static readonly YD Y = new YD();
    }

    sealed class YDF
    {
        internal static readonly YDF Y = new YDF();
    }

    sealed class YE
    {
        internal static readonly YE Y = new YE();
    }

    sealed class YEF
    {
        internal static readonly YEF Y = new YEF();
    }

    sealed class YEP
    {
        internal static readonly YEP Y = new YEP();
    }

    sealed class YF
    {
        internal static readonly YF Y = new YF();
    }

    sealed class YFF
    {
        internal static readonly YFF Y = new YFF();
    }

    sealed class YFP
    {
        internal static readonly YFP Y = new YFP();
    }

    sealed class YG
    {
        internal static readonly YG Y = new YG();
    }

    sealed class YGF
    {
        internal static readonly YGF Y = new YGF();
    }

    sealed class YGP
    {
        internal static readonly YGP Y = new YGP();
    }

    sealed class YH
    {
        internal static readonly YH Y = new YH();
    }

    sealed class YHF
    {
        internal static readonly YHF Y = new YHF();
    }

    sealed class YI
    {
        internal static readonly YI Y = new YI();
    }

    sealed class YIF
    {
        internal static readonly YIF Y = new YIF();
    }

    sealed class YIP
    {
        internal static readonly YIP Y = new YIP();
    }

    sealed class YJ
    {
        internal static readonly YJ Y = new YJ();
    }

    sealed class YJF
    {
        internal static readonly YJF Y = new YJF();
    }

    sealed class YJP
    {
        internal static readonly YJP Y = new YJP();
    }

    sealed class YK
    {
        internal static readonly YK Y = new YK();
    }

    sealed class YKF
    {
        internal static readonly YKF Y = new YKF();
    }

    sealed class YKP
    {
        internal static readonly YKP Y = new YKP();
    }

    sealed class YL
    {
        internal static readonly YL Y = new YL();
    }

    sealed class YLF
    {
        internal static readonly YLF Y = new YLF();
    }

    sealed class YLP
    {
        internal static readonly YLP Y = new YLP();
    }

    sealed class YM
    {
        internal static readonly YM Y = new YM();
    }

    sealed class YMF
    {
        internal static readonly YMF Y = new YMF();
    }

    sealed class YMP
    {
        internal static readonly YMP Y = new YMP();
    }

    sealed class YN
    {
        internal static readonly YN Y = new YN();
    }

    sealed class YNF
    {
        internal static readonly YNF Y = new YNF();
    }

    sealed class YO
    {
        internal static readonly YO Y = new YO();
    }

    sealed class YOF
    {
        internal static readonly YOF Y = new YOF();
    }

    sealed class YOP
    {
        internal static readonly YOP Y = new YOP();
    }

    sealed class YP
    {
        internal static readonly YP Y = new YP();
    }

    sealed class YPF
    {
        internal static readonly YPF Y = new YPF();
    }

    sealed class YPP
    {
        internal static readonly YPP Y = new YPP();
    }

    sealed class YQ
    {
        internal static readonly YQ Y = new YQ();
    }

    sealed class YQF
    {
        internal static readonly YQF Y = new YQF();
    }

    sealed class YQP
    {
        internal static readonly YQP Y = new YQP();
    }

    sealed class YRF
    {
        internal static readonly YRF Y = new YRF();
    }

    sealed class YS
    {
        internal static readonly YS Y = new YS();
    }

    sealed class YSF
    {
        internal static readonly YSF Y = new YSF();
    }

    sealed class YSP
    {
        internal static readonly YSP Y = new YSP();
    }

    sealed class YT
    {
        internal static readonly YT Y = new YT();
    }

    sealed class YTF
    {
        internal static readonly YTF Y = new YTF();
    }

    sealed class YTP
    {
        internal static readonly YTP Y = new YTP();
    }

    sealed class YU
    {
        internal static readonly YU Y = new YU();
    }

    sealed class YUF
    {
        internal static readonly YUF Y = new YUF();
    }

    sealed class YUP
    {
        internal static readonly YUP Y = new YUP();
    }

    sealed class YV
    {
        internal static readonly YV Y = new YV();
    }

    sealed class YVF
    {
        internal static readonly YVF Y = new YVF();
    }

    sealed class YVP
    {
        internal static readonly YVP Y = new YVP();
    }

    sealed class YW
    {
        internal static readonly YW Y = new YW();
    }

    sealed class YWF
    {
        internal static readonly YWF Y = new YWF();
    }

    sealed class YX
    {
        internal static readonly YX Y = new YX();
    }

    sealed class YXF
    {
        internal static readonly YXF Y = new YXF();
    }

    sealed class YXP
    {
        internal static readonly YXP Y = new YXP();
    }

    sealed class YYF
    {
        internal static readonly YYF Y = new YYF();
    }

    sealed class YYP
    {
        internal static readonly YYP Y = new YYP();
    }

    sealed class YZ
    {
        internal static readonly YZ Y = new YZ();
    }

    sealed class YZF
    {
        internal static readonly YZF Y = new YZF();
    }

    sealed class YZP
    {
        internal static readonly YZP Y = new YZP();
    }

    /// <summary>
    /// The only constructor is the compiler-supplied empty one, so this initializer has no step
    /// that can realistically fail. If a constructor body that throws were added, every later
    /// access to Z.Y would raise TypeInitializationException, not only the first.
    /// </summary>
    sealed class Z
    {
        internal static readonly Z Y = new Z();
    }

    sealed class ZA
    {
        internal static readonly ZA Y = new ZA();
    }

    sealed class ZAF
    {
        internal static readonly ZAF Y = new ZAF();
    }

    sealed class ZB
    {
        internal static readonly ZB Y = new ZB();
    }

    sealed class ZBF
    {
        internal static readonly ZBF Y = new ZBF();
    }

    sealed class ZC
    {
        internal static readonly ZC Y = new ZC();
    }

    sealed class ZCF
    {
        internal static readonly ZCF Y = new ZCF();
    }

    sealed class ZD
    {
        internal static readonly ZD Y = new ZD();
    }

    sealed class ZDF
    {
        internal static readonly ZDF Y = new ZDF();
    }

    sealed class ZE
    {
        internal static readonly ZE Y = new ZE();
    }

    sealed class ZEF
    {
        internal static readonly ZEF Y = new ZEF();
    }

    sealed class ZEP
    {
        internal static readonly ZEP Y = new ZEP();
    }

    sealed class ZF
    {
        internal static readonly ZF Y = new ZF();
    }

    sealed class ZFF
    {
        internal static readonly ZFF Y = new ZFF();
    }

    sealed class ZFP
    {
        internal static readonly ZFP Y = new ZFP();
    }

    sealed class ZG
    {
        internal static readonly ZG Y = new ZG();
    }

    sealed class ZGF
    {
        internal static readonly ZGF Y = new ZGF();
    }

    sealed class ZH
    {
        internal static readonly ZH Y = new ZH();
    }

    sealed class ZHF
    {
        internal static readonly ZHF Y = new ZHF();
    }

    sealed class ZI
    {
        internal static readonly ZI Y = new ZI();
    }

    sealed class ZIF
    {
        internal static readonly ZIF Y = new ZIF();
    }

    sealed class ZIP
    {
        internal static readonly ZIP Y = new ZIP();
    }

    sealed class ZJ
    {
        internal static readonly ZJ Y = new ZJ();
    }

    sealed class ZJF
    {
        internal static readonly ZJF Y = new ZJF();
    }

    sealed class ZJP
    {
        internal static readonly ZJP Y = new ZJP();
    }

    sealed class ZK
    {
        internal static readonly ZK Y = new ZK();
    }

    sealed class ZKF
    {
        internal static readonly ZKF Y = new ZKF();
    }

    sealed class ZKP
    {
        internal static readonly ZKP Y = new ZKP();
    }

    sealed class ZL
    {
        internal static readonly ZL Y = new ZL();
    }

    sealed class ZLF
    {
        internal static readonly ZLF Y = new ZLF();
    }

    sealed class ZLP
    {
        internal static readonly ZLP Y = new ZLP();
    }

    sealed class ZM
    {
        internal static readonly ZM Y = new ZM();
    }

    sealed class ZMF
    {
        internal static readonly ZMF Y = new ZMF();
    }

    sealed class ZMP
    {
        internal static readonly ZMP Y = new ZMP();
    }

    sealed class ZN
    {
        internal static readonly ZN Y = new ZN();
    }

    sealed class ZNF
    {
        internal static readonly ZNF Y = new ZNF();
    }

    sealed class ZO
    {
        internal static readonly ZO Y = new ZO();
    }

    sealed class ZOF
    {
        internal static readonly ZOF Y = new ZOF();
    }

    sealed class ZOP
    {
        internal static readonly ZOP Y = new ZOP();
    }

    sealed class ZP
    {
        internal static readonly ZP Y = new ZP();
    }

    sealed class ZPF
    {
        internal static readonly ZPF Y = new ZPF();
    }

    sealed class ZPP
    {
        internal static readonly ZPP Y = new ZPP();
    }

    sealed class ZQ
    {
        internal static readonly ZQ Y = new ZQ();
    }

    sealed class ZQF
    {
        internal static readonly ZQF Y = new ZQF();
    }

    sealed class ZQP
    {
        internal static readonly ZQP Y = new ZQP();
    }

    sealed class ZR
    {
        internal static readonly ZR Y = new ZR();
    }

    sealed class ZRF
    {
        internal static readonly ZRF Y = new ZRF();
    }

    sealed class ZRP
    {
        internal static readonly ZRP Y = new ZRP();
    }

    sealed class ZS
    {
        internal static readonly ZS Y = new ZS();
    }

    sealed class ZSF
    {
        internal static readonly ZSF Y = new ZSF();
    }

    sealed class ZSP
    {
        internal static readonly ZSP Y = new ZSP();
    }

    sealed class ZT
    {
        internal static readonly ZT Y = new ZT();
    }

    sealed class ZTF
    {
        internal static readonly ZTF Y = new ZTF();
    }

    sealed class ZTP
    {
        internal static readonly ZTP Y = new ZTP();
    }

    sealed class ZU
    {
        internal static readonly ZU Y = new ZU();
    }

    sealed class ZUF
    {
        internal static readonly ZUF Y = new ZUF();
    }

    sealed class ZUP
    {
        internal static readonly ZUP Y = new ZUP();
    }

    sealed class ZV
    {
        internal static readonly ZV Y = new ZV();
    }

    sealed class ZVF
    {
        internal static readonly ZVF Y = new ZVF();
    }

    sealed class ZVP
    {
        internal static readonly ZVP Y = new ZVP();
    }

    sealed class ZW
    {
        internal static readonly ZW Y = new ZW();
    }

    sealed class ZWF
    {
        internal static readonly ZWF Y = new ZWF();
    }

    sealed class ZX
    {
        internal static readonly ZX Y = new ZX();
    }

    sealed class ZXF
    {
        internal static readonly ZXF Y = new ZXF();
    }

    sealed class ZXP
    {
        internal static readonly ZXP Y = new ZXP();
    }

    sealed class ZYF
    {
        internal static readonly ZYF Y = new ZYF();
    }

    sealed class ZYP
    {
        internal static readonly ZYP Y = new ZYP();
    }

    sealed class ZZ
    {
        internal static readonly ZZ Y = new ZZ();
    }

    sealed class ZZF
    {
        internal static readonly ZZF Y = new ZZF();
    }

    /// <summary>
    /// Y exists once per load of this assembly. Separate application domains or separate loads each
    /// initialize their own ZZP.Y, so reference identity against Y holds only within one load.
    /// </summary>
    sealed class ZZP
    {
        internal static readonly ZZP Y = new ZZP();
    }
}
