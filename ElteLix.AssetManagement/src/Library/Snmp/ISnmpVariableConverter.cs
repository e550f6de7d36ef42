/*
 * Converts an SNMP Variable to an object and exposes the resulting Type.
 */
using System;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface ISnmpVariableConverter
    {
        Type Type { get; }
        object Convert(Variable variable);
    }
}
