namespace ElteLix.PrintAgent.WebHostSlim
{
    /// <summary>
    /// Body format of a WebInvoke operation; Xml is the default, as with WCF.
    /// </summary>
    public enum WebMessageFormat
    {
        Xml,
        Json
    }
}
