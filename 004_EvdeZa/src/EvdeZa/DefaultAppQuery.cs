/*
 * Looks up, through a COM registration object, which application is the current default for a
 * query string, and returns that name as a managed string or null. The returned HRESULT and the
 * out pointer are checked together, and the native string is copied with Marshal.PtrToStringUni.
 * The finally block then frees that buffer and releases the COM object on every path, including
 * early returns and caught exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace EvdeZa
{
    internal static partial class DefaultAppQuery
    {
        /// <summary>
        /// These two values are passed unchanged as the queryType and queryLevel arguments of
        /// QueryCurrentDefault.
        /// </summary>
        private const int AssociationType = 0;
        private const int AssociationLevel = 1;

        /// <summary>
        ///     Returns the application currently registered as default for the given query,
        ///     or null if none is registered (or the API is unavailable).
        /// </summary>
        public static string QueryDefaultApp(string query)
        {
            if (string.IsNullOrEmpty(query))
                return null;
            object registration = null;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                registration = new DefaultAppRegistrationClass();
                // With PreserveSig the HRESULT comes back as an int instead of being thrown, so
                // any non-zero code, or a success that leaves the pointer zero, yields null.
                if (((IDefaultAppRegistration)registration).QueryCurrentDefault(query, AssociationType, AssociationLevel, out buffer) != 0 || buffer == IntPtr.Zero)
                    return null;

                var application = Marshal.PtrToStringUni(buffer);
                return string.IsNullOrEmpty(application) ? null : application;
            }
            catch
            {
                // Any exception, such as failing to create the COM object, is reported as null and
                // not propagated.
                return null;
            }
            finally
            {
                // The callee allocates the string buffer and this method owns it, so it is
                // released with FreeCoTaskMem once the text has been copied.
                if (buffer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(buffer);
                if (registration != null)
                    try
                    {
                        Marshal.ReleaseComObject(registration);
                    }
                    catch
                    {
                    }
            }
        }

        /// <summary>
        /// For an IUnknown-based ComImport interface, the declaration order sets the vtable slots,
        /// so these members must keep this order and none may be removed, even those this class
        /// does not call.
        /// </summary>
        [ComImport]
        [Guid("4e530b0a-e611-4c77-a3ac-9031d022281b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDefaultAppRegistration
        {
            [PreserveSig]
            int QueryCurrentDefault([MarshalAs(UnmanagedType.LPWStr)] string query, int queryType, int queryLevel, out IntPtr association);

            [PreserveSig]
            int QueryAppIsDefault([MarshalAs(UnmanagedType.LPWStr)] string query, int queryType, int queryLevel,
                [MarshalAs(UnmanagedType.LPWStr)] string appRegistryName, out bool isDefault);

            [PreserveSig]
            int QueryAppIsDefaultAll(int queryLevel, [MarshalAs(UnmanagedType.LPWStr)] string appRegistryName, out bool isDefault);

            [PreserveSig]
            int SetAppAsDefault([MarshalAs(UnmanagedType.LPWStr)] string appRegistryName, [MarshalAs(UnmanagedType.LPWStr)] string set,
                int setType);

            [PreserveSig]
            int SetAppAsDefaultAll([MarshalAs(UnmanagedType.LPWStr)] string appRegistryName);

            [PreserveSig]
            int ClearUserAssociations();
        }
    }
}
