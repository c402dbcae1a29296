// Stand-in for Win32Api, the maker's table of Win32 system error codes.
namespace Win32Api
{
    public static class SystemErrorCodes
    {
        /// <summary>
        /// True for Win32 and Winsock codes that report a network path, connection or timeout
        /// failure, which may pass when tried again.
        /// </summary>
        public static bool IsLikelyTransientNetworkError(int errorCode)
        {
            switch (errorCode)
            {
                case 51:    // ERROR_REM_NOT_LIST
                case 53:    // ERROR_BAD_NETPATH
                case 54:    // ERROR_NETWORK_BUSY
                case 58:    // ERROR_BAD_NET_RESP
                case 59:    // ERROR_UNEXP_NET_ERR
                case 64:    // ERROR_NETNAME_DELETED
                case 121:   // ERROR_SEM_TIMEOUT
                case 258:   // WAIT_TIMEOUT
                case 1222:  // ERROR_NO_NETWORK
                case 1225:  // ERROR_CONNECTION_REFUSED
                case 1231:  // ERROR_NETWORK_UNREACHABLE
                case 1232:  // ERROR_HOST_UNREACHABLE
                case 1236:  // ERROR_CONNECTION_ABORTED
                case 1460:  // ERROR_TIMEOUT
                case 10050: // WSAENETDOWN
                case 10051: // WSAENETUNREACH
                case 10052: // WSAENETRESET
                case 10053: // WSAECONNABORTED
                case 10054: // WSAECONNRESET
                case 10060: // WSAETIMEDOUT
                case 10061: // WSAECONNREFUSED
                case 10064: // WSAEHOSTDOWN
                case 10065: // WSAEHOSTUNREACH
                case 11002: // WSATRY_AGAIN
                    return true;
                default:
                    return false;
            }
        }
    }
}
