/*
 * Filters SNMP response variables, dropping the NoSuchInstance, NoSuchObject and EndOfMibView
 * exception values, and returns the rest as a new list.
 */
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public static class VariableExtensions
    {
        public static IList<Variable> UsableVariables(this IList<Variable> variables)
        {
            return variables.Where(variable =>
                 variable.Data.TypeCode != SnmpType.NoSuchInstance &&
                 variable.Data.TypeCode != SnmpType.NoSuchObject &&
                 variable.Data.TypeCode != SnmpType.EndOfMibView).ToList();
        }
    }
}
