/*
 * Steps through an inclusive span of IPv4 addresses held as unsigned 32-bit numbers, producing one
 * IPAddress per MoveNext call, with conversions done through IPv4Utils. The counter is kept one
 * past the address last yielded, so Current subtracts one. A finished flag lets the span reach the
 * top of the address space without wrapping back to the start. Reset restores both the counter and
 * the flag, so the same object can be walked again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace ElteLix.AssetManagement.Library.IPAddressEnumeration
{
    public sealed class IPv4AddressEnumerator : IEnumerator<IPAddress>
    {
        private UInt32 _startHostAddress;
        private UInt32 _endHostAddress;
        /// <summary>
        /// Holds the next address to yield; it starts at the first address, so before any MoveNext
        /// call Current reports the address just below the start.
        /// </summary>
        private UInt32 _ipAddressEnumeration;

        private bool _isDisposed = false;
        private bool _isFinished = false;

        /// <summary>
        /// If the start is above the end, the first MoveNext call returns false and nothing is
        /// yielded.
        /// </summary>
        public IPv4AddressEnumerator(UInt32 startHostAddress, UInt32 endHostAddress)
        {
            _startHostAddress = startHostAddress;
            _endHostAddress = endHostAddress;
            _ipAddressEnumeration = _startHostAddress;
        }

        public IPv4AddressEnumerator(IPAddress startHostAddress, IPAddress endHostAddress)
        {
            _startHostAddress = IPv4Utils.IPAddressToUInt32(startHostAddress);
            _endHostAddress = IPv4Utils.IPAddressToUInt32(endHostAddress);
            _ipAddressEnumeration = _startHostAddress;
        }

        public IPAddress Current
        {
            get { return IPv4Utils.UInt32ToIPAddress(_ipAddressEnumeration - 1); }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            // The check is made before the increment, so the end address itself is still yielded.
            // Once the end address has been yielded, enumeration stops even if the counter wraps to zero.
            if (!_isFinished && _ipAddressEnumeration <= _endHostAddress)
            {
                // Example: for start = end = 0xFFFFFFFF, the first call sets the flag and the
                // counter wraps to 0; Current then computes 0 - 1, which wraps back to 0xFFFFFFFF.
                _isFinished = _ipAddressEnumeration == _endHostAddress;
                _ipAddressEnumeration++;
                return true;
            }
            else
                return false;
        }

        public void Reset()
        {
            _ipAddressEnumeration = _startHostAddress;
            _isFinished = false;
        }

        void Dispose(bool disposing)
        {
            _isDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            if (_startHostAddress == _endHostAddress)
                return IPv4Utils.ToIPAddressString(_startHostAddress);
            else
                return IPv4Utils.ToIPAddressString(_startHostAddress) + "-" + IPv4Utils.ToIPAddressString(_endHostAddress);
        }
    }
}
