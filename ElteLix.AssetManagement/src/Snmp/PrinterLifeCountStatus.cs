/*
 * Queries a printer over SNMP v1 for two values in one request and wraps them in a result object
 * whose properties cannot be changed from outside. The first value is a life count read as
 * Counter32 and the second a status read as Integer32. The single-community GetStatus lets query
 * errors propagate to the caller. The multi-community overload tries each community in order and
 * turns errors into a failed result that records the last exception and its socket error code.
 */
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Snmp;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp
{
    public class PrinterLifeCountStatus
    {
        private const string OidLifeCount = "1.3.6.1.2.1.43.10.2.1.4.1.1";
        private const string OidPrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1";
        /// <summary>
        /// Used only for answered queries, so Exception stays null and SocketErrorCode stays 0 on
        /// such results.
        /// </summary>
        private PrinterLifeCountStatus(long lifeCount, AssetDataEnums.PrinterStatus status)
        {
            LifeCount = lifeCount;
            Status = status;
        }

        /// <summary>
        /// No reading (yet): life count -1, status Unknown.
        /// </summary>
        public PrinterLifeCountStatus() : this(-1, AssetDataEnums.PrinterStatus.Unknown)
        {
        }

        /// <summary>
        /// Why the last query failed (null after an answer); SocketErrorCode is its SocketError (TimedOut on a time-out).
        /// </summary>
        public Exception Exception { get; private set; }

        public int SocketErrorCode { get; private set; }

        public long LifeCount
        {
            get;
            private set;
        }

        public AssetDataEnums.PrinterStatus Status
        {
            get;
            private set;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Lextm.SharpSnmpLib.ObjectIdentifier.#ctor(System.String)")]
        public static PrinterLifeCountStatus GetStatus(IPEndPoint target, string community = "public", int timeoutInMilliSeconds = 3000)
        {
            ArgumentValidator.ValidateArgumentNotNull("target", target);
            var oids = new List<Variable>{ new Variable(new ObjectIdentifier(OidLifeCount))
                                         , new Variable(new ObjectIdentifier(OidPrinterStatus)) };
            var variables = Library.Snmp.Messenger.Get(VersionCode.V1, target, new OctetString(community), oids, timeoutInMilliSeconds);
            // These start at 0, not at the -1/Unknown of the parameterless constructor. An answer
            // that lacks either variable, or carries another data type, gives life count 0 and
            // status (PrinterStatus)0.
            long lifeCount = 0;
            int status = 0;
            foreach (var variable in variables)
            {
                // Variables are matched by OID, so the order in which the agent returns them does
                // not matter.
                if (variable.Id == oids[0].Id && variable.Data is Counter32)
                {
                    // The unsigned 32-bit counter fits in a long, so values above int.MaxValue
                    // stay positive.
                    lifeCount = (variable.Data as Counter32).ToUInt32();
                }
                else if (variable.Id == oids[1].Id && variable.Data is Integer32)
                {
                    status = (variable.Data as Integer32).ToInt32();
                }
            }
            // The cast accepts any integer, including values with no named PrinterStatus member.
            return new PrinterLifeCountStatus(lifeCount, (AssetDataEnums.PrinterStatus) status);
        }

        /// <summary>
        /// Tries the communities in turn; the first that answers gives the status, else the last failure is kept.
        /// </summary>
        public static PrinterLifeCountStatus GetStatus(IPEndPoint target, IEnumerable<string> communities, int timeoutInMilliSeconds)
        {
            // An empty community sequence returns this object unchanged: life count -1, status
            // Unknown, no exception and code 0.
            var failed = new PrinterLifeCountStatus();
            foreach (var community in communities)
            {
                try
                {
                    return GetStatus(target, community, timeoutInMilliSeconds);
                }
                catch (Exception e)
                {
                    failed.Exception = e;
                    // A TimeoutException gives SocketError.TimedOut, a SocketException its own
                    // code, and any other exception SocketError.SocketError. Each failure
                    // overwrites the one before it.
                    failed.SocketErrorCode = (int)(e is TimeoutException ? SocketError.TimedOut : (e as SocketException)?.SocketErrorCode ?? SocketError.SocketError);
                }
            }
            return failed;
        }
    }
}
