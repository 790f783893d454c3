using System.Runtime.InteropServices;

namespace EvdeZa
{
    internal static partial class DefaultAppQuery
    {
        /// <summary>
        /// The shell's ApplicationAssociationRegistration coclass; creating it gives the object that
        /// QueryDefaultApp casts to IDefaultAppRegistration. Only Windows can create it.
        /// </summary>
        [ComImport]
        [Guid("591209c7-767b-42b2-9fba-44ee4615f2c7")]
        private class DefaultAppRegistrationClass
        {
        }
    }
}
