// Stands in for the Visual Studio SDK's Microsoft.VisualStudio.Shell.ServiceProvider: a
// System.IServiceProvider over an OLE service provider.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Shell
{
    public class ServiceProvider : System.IServiceProvider
    {
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        private Microsoft.VisualStudio.OLE.Interop.IServiceProvider m_Provider;

        public ServiceProvider(Microsoft.VisualStudio.OLE.Interop.IServiceProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            m_Provider = provider;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }
            // The OLE IServiceProvider type is queried by GUID here too; the SDK's class returns
            // the wrapped provider for it without querying.
            Guid service = serviceType.GUID;
            Guid iid = IID_IUnknown;
            IntPtr unknown;
            if (ErrorHandler.Failed(m_Provider.QueryService(ref service, ref iid, out unknown)) || unknown == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return Marshal.GetObjectForIUnknown(unknown);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }
}
