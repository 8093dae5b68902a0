/*
 * Performs single-varbind SNMPv1 Get and Set requests through the native library and reports each
 * outcome as SnmpRes. Each public Get or Set checks the OID and value sizes, fills one
 * NativeMethods.Oiddata and hands it to Request. Request starts Winsock, opens a session, sends,
 * reads the answer back into the same Oiddata and closes what it opened. The Get methods then
 * check the answer's type and copy the value out. IsBusyDevice builds on SNMPGet_Integer to decide
 * whether a device can be sent to. The only shared state is the static request counter.
 */
using System;
using System.Threading;

namespace LSManagementTool.Wrapper
{
    /// <summary>SNMPv1 Get and Set of one value through the native SNMP library.</summary>
    public class BrMuSnmpCaller
    {
        /// <summary>Result of an SNMP call (two families of names; aliases share a meaning).</summary>
        public enum SnmpRes
        {
            /// <summary>
            /// An alias has the same number as the name it points to. A switch can therefore list
            /// only one name per value, as IsBusyDevice does.
            /// </summary>
            Success = 0,
            SnmpErrOk = Success,
            SockError = 1,
            SnmpErrConnectNoDevice = SockError,
            TooManyOidError = 2,
            TypeMissError = 3,
            StrSizeError = 4,
            DecodeError = 5,
            EncodeError = 6,
            PduSizeError = 7,
            NoSuchError = 8,
            BadValue = 9,
            SnmpErrBadParam = BadValue,
            ReadOnlyError = 10,
            OtherError = 11,
            SnmpErrOther = OtherError,
            SnmpErrNoDevice = 12,
            SnmpErrAuthFail = 13,
            SnmpErrParam = 14,
            SnmpErrPrivacy = 15,
            SnmpErrGenErr = 16,
            SnmpErrV1Fail = 17,
            SnmpErrSslTlsInternalErr = 18,
            SnmpErrInitFail = 19,
            SnmpErrSslTlsOtherErr = 20
        }

        // Limits of NativeMethods.Oiddata: the OID text needs a terminating zero.
        private const int MaxOidLength = 511;
        /// <summary>
        /// Largest value length, in bytes, that a Set accepts or a Get copies out of an answer.
        /// </summary>
        private const int MaxValueLength = 256;

        private const uint OperationGet = 0;
        private const uint OperationSet = 1;
        /// <summary>
        /// AF_INET, so requests go over IPv4.
        /// </summary>
        private const int AfInet = 2;

        /// <summary>
        /// Shared by all instances and threads. Request increments it so each request carries a new
        /// id.
        /// </summary>
        private static int requestId;

        /// <summary>Reads an INTEGER (Counter, Gauge and TimeTicks count as integers).</summary>
        public SnmpRes SNMPGet_Integer(string ip, string oid, out int value, int waitSec = 2, int waitMSec = 0, string community = "public")
        {
            value = 0;
            // A null or over-long OID returns TooManyOidError without any network traffic. The
            // length is counted in characters.
            if (oid == null || oid.Length > MaxOidLength)
            {
                return SnmpRes.TooManyOidError;
            }
            var data = new NativeMethods.Oiddata(oid);
            var res = Request(ip, community, OperationGet, waitSec, waitMSec, ref data);
            if (res != SnmpRes.Success)
            {
                return res;
            }
            // A successful answer of any other type leaves value at 0 and reports TypeMissError.
            if (data.messtype != (int)NativeMethods.SnmpValType.SnmpInt)
            {
                return SnmpRes.TypeMissError;
            }
            value = data.integer;
            return SnmpRes.Success;
        }

        /// <summary>Reads the bytes of a value (OCTET STRING; an OBJECT IDENTIFIER as its dotted text).</summary>
        public SnmpRes SNMPGet_Binary(string ip, string oid, out byte[] value, int waitSec = 2, int waitMSec = 0, string community = "public")
        {
            value = null;
            if (oid == null || oid.Length > MaxOidLength)
            {
                return SnmpRes.TooManyOidError;
            }
            var data = new NativeMethods.Oiddata(oid);
            var res = Request(ip, community, OperationGet, waitSec, waitMSec, ref data);
            if (res != SnmpRes.Success)
            {
                return res;
            }
            // Every type other than INTEGER and NULL is treated as bytes, with data.integer
            // holding the byte count.
            if (data.messtype == (int)NativeMethods.SnmpValType.SnmpInt
                || data.messtype == (int)NativeMethods.SnmpValType.Null)
            {
                return SnmpRes.TypeMissError;
            }
            // The count is checked before the copy, so the copy never takes more than
            // MaxValueLength bytes. A count of 300 returns StrSizeError with value still null.
            if (data.integer < 0 || data.integer > MaxValueLength)
            {
                return SnmpRes.StrSizeError;
            }
            value = new byte[data.integer];
            Array.Copy(data.byteval, value, data.integer);
            return SnmpRes.Success;
        }

        /// <summary>Sets an INTEGER.</summary>
        public SnmpRes SNMPSet_Integer(string ip, string oid, int value, int waitSec = 2, int waitMSec = 0, string community = "public")
        {
            if (oid == null || oid.Length > MaxOidLength)
            {
                return SnmpRes.TooManyOidError;
            }
            var data = new NativeMethods.Oiddata(oid, value);
            return Request(ip, community, OperationSet, waitSec, waitMSec, ref data);
        }

        /// <summary>Sets an OCTET STRING.</summary>
        public SnmpRes SNMPSet_Binary(string ip, string oid, byte[] value, int waitSec = 2, int waitMSec = 0, string community = "public")
        {
            if (oid == null || oid.Length > MaxOidLength)
            {
                return SnmpRes.TooManyOidError;
            }
            // A null array, or one over 256 bytes, is refused before sending. An empty array is
            // still sent.
            if (value == null || value.Length > MaxValueLength)
            {
                return SnmpRes.StrSizeError;
            }
            var data = new NativeMethods.Oiddata(oid, value);
            return Request(ip, community, OperationSet, waitSec, waitMSec, ref data);
        }

        /// <summary>
        /// Checks the device's busy state before a send: (busy, state to report, error code).
        /// A device that cannot be asked counts as busy too.
        /// </summary>
        public Tuple<bool, SendingState, int> IsBusyDevice(string ip)
        {
            // Always waits 2 seconds and uses the "public" community, whatever the caller's other
            // settings.
            var res = SNMPGet_Integer(ip, Mib.OidGdStatusBusy, out var state, 2, 0, "public");
            switch (res)
            {
                case SnmpRes.SnmpErrOk:
                    // Any nonzero status counts as busy.
                    if (state != 0)
                    {
                        // 99 is the tool's own code for a busy device.
                        return Tuple.Create(true, SendingState.DeviceBusyError, 99);
                    }
                    break;
                // SockError also covers library codes 100 and 101 (no answer in time, socket
                // failure). So an unreachable device is reported as a connection error with code
                // 1.
                case SnmpRes.SnmpErrConnectNoDevice:
                    return Tuple.Create(true, SendingState.ConnectionErrorDevice, (int)res);
                // Each of these is reported as an internal error carrying its SnmpRes number.
                // Results not listed, such as NoSuchError or TypeMissError, fall through to not
                // busy.
                case SnmpRes.SnmpErrNoDevice:
                case SnmpRes.SnmpErrAuthFail:
                case SnmpRes.SnmpErrOther:
                case SnmpRes.SnmpErrParam:
                case SnmpRes.SnmpErrPrivacy:
                case SnmpRes.SnmpErrGenErr:
                case SnmpRes.SnmpErrV1Fail:
                case SnmpRes.SnmpErrSslTlsInternalErr:
                case SnmpRes.SnmpErrInitFail:
                case SnmpRes.SnmpErrSslTlsOtherErr:
                case SnmpRes.SnmpErrBadParam:
                    return Tuple.Create(true, SendingState.InternalError, (int)res);
            }
            // UnKnown with code 0 means the device is free and the send can go ahead.
            return Tuple.Create(false, SendingState.UnKnown, 0);
        }

        /// <summary>Sends one varbind and, on success, reads the answer back into it.</summary>
        private static SnmpRes Request(string ip, string community, uint operation, int waitSec, int waitMSec, ref NativeMethods.Oiddata data)
        {
            // Winsock is started for every request and closed in the finally block. When it fails
            // to start, the method returns before the try, so nothing is closed.
            if (!NativeMethods.WinsockStart())
            {
                return SnmpRes.SockError;
            }
            var session = IntPtr.Zero;
            try
            {
                // Interlocked keeps ids distinct when requests run at the same time. The cast to
                // uint keeps the id usable after the counter wraps past int.MaxValue.
                var id = (uint)Interlocked.Increment(ref requestId);
                NativeMethods.Init(community, operation, AfInet, id, out session);
                // A zero handle means no session was made. The finally block then skips Quit but
                // still closes Winsock.
                if (session == IntPtr.Zero)
                {
                    return SnmpRes.OtherError;
                }
                NativeMethods.SetAddress(ip, session);
                NativeMethods.SetWaitTime(waitSec, waitMSec, session);
                // A count of 1 means exactly one OID is read or written per call.
                if (!NativeMethods.SetOidMess(ref data, 1, session))
                {
                    return SnmpRes.EncodeError;
                }
                var res = ToSnmpRes(NativeMethods.Load(session));
                // The answer is decoded into data only after a successful Load. On any error
                // result, callers return it without reading data.
                if (res == SnmpRes.Success && !NativeMethods.GetValuesEx(ref data, 1, session))
                {
                    res = SnmpRes.DecodeError;
                }
                return res;
            }
            finally
            {
                if (session != IntPtr.Zero)
                {
                    NativeMethods.Quit(session);
                }
                NativeMethods.WinsockClose();
            }
        }

        /// <summary>Maps the library's Load code to SnmpRes.</summary>
        private static SnmpRes ToSnmpRes(int code)
        {
            // Codes 1 to 5 follow the SNMP error-status numbers. 100 and 101 share SockError, so a
            // timeout can't be told apart from a socket failure. Any other code, such as -1 or 6,
            // becomes OtherError.
            switch (code)
            {
                case 0:
                    return SnmpRes.Success;
                case 1:
                    return SnmpRes.PduSizeError;    // tooBig
                case 2:
                    return SnmpRes.NoSuchError;     // noSuchName
                case 3:
                    return SnmpRes.BadValue;        // badValue
                case 4:
                    return SnmpRes.ReadOnlyError;   // readOnly
                case 5:
                    return SnmpRes.SnmpErrGenErr;   // genErr
                case 100:                           // no answer in time
                case 101:                           // socket error
                    return SnmpRes.SockError;
                case 102:
                    return SnmpRes.DecodeError;
                case 103:
                    return SnmpRes.EncodeError;
                default:
                    return SnmpRes.OtherError;
            }
        }
    }
}
