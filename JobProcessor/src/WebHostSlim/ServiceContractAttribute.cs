/*
 * Marker attribute: the host serves only interfaces that carry it.
 */
using System;

namespace ElteLix.PrintAgent.WebHostSlim
{
    public class ServiceContractAttribute : Attribute
    { }
}
