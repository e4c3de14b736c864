// Stands in for the Visual Studio SDK's VSConstants and ErrorHandler (the members the add-in uses).
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        internal const int S_OK = 0;
        internal const int S_FALSE = 1;

        public static readonly Guid LOGVIEWID_Code = new Guid("7651a701-06e5-11d1-8ebd-00a0c90f26ea");
    }

    public static class ErrorHandler
    {
        public static bool Failed(int hr)
        {
            return hr < 0;
        }

        public static int ThrowOnFailure(int hr)
        {
            if (Failed(hr))
            {
                Marshal.ThrowExceptionForHR(hr);
            }
            return hr;
        }
    }
}
