// Stand-in for the WinRT types Windows.Foundation (AsyncStatus, IAsyncInfo,
// IAsyncOperationWithProgress<,>, its completion handler) and Windows.Foundation.Metadata.ApiInformation,
// which the Windows SDK projection (Microsoft.Windows.SDK.Contracts, not served here) gives on Windows.
// It holds only the members the agent calls. ApiInformation answers from the types loaded in this
// process, so it reports the stand-in types as present.
using System;
using System.Linq;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3,
    }

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(
        IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }

        Exception ErrorCode { get; }

        void Cancel();

        void Close();
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo
    {
        // Can be set once. A handler set after the operation has finished is called at once.
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }

        TResult GetResults();
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        public static bool IsTypePresent(string typeName)
        {
            return FindType(typeName) != null;
        }

        public static bool IsEnumNamedValuePresent(string enumTypeName, string valueName)
        {
            Type type = FindType(enumTypeName);
            return type != null && type.IsEnum && Enum.GetNames(type).Contains(valueName);
        }

        private static Type FindType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try
                {
                    type = assembly.GetType(typeName, false);
                }
                catch
                {
                    continue;
                }
                if (type != null && type.IsPublic)
                {
                    return type;
                }
            }
            return null;
        }
    }
}
