// Stand-in for the WinRT types of Windows.Management.Deployment that the agent calls: PackageManager
// (find, stage, add, register by full name, remove, find users), DeploymentResult, DeploymentProgress,
// DeploymentOptions, RemovalOptions and PackageUserInformation. On Windows they come from the
// Windows SDK projection (Microsoft.Windows.SDK.Contracts, not served here).
// This stand-in deploys nothing into Windows: it remembers, in memory and for this process only,
// which packages it staged and for which users it registered them (PackageStore.cs). Each call
// returns an operation that runs on the thread pool and completes, or ends in Error with the reason
// in ErrorCode and DeploymentResult.ErrorText when the package cannot be read or is not known.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions : uint
    {
        None = 0,
        ForceApplicationShutdown = 1,
    }

    [Flags]
    public enum RemovalOptions : uint
    {
        None = 0,
        RemoveForAllUsers = 0x80000,
    }

    public enum PackageInstallState
    {
        Installed = 2,
    }

    public sealed class DeploymentResult
    {
        internal DeploymentResult(string errorText)
        {
            ErrorText = errorText ?? string.Empty;
        }

        public string ErrorText { get; }
    }

    public struct DeploymentProgress
    {
    }

    public sealed class PackageUserInformation
    {
        internal PackageUserInformation(string userSecurityId, PackageInstallState installState)
        {
            UserSecurityId = userSecurityId;
            InstallState = installState;
        }

        public string UserSecurityId { get; }

        public PackageInstallState InstallState { get; }
    }

    public sealed class PackageManager
    {
        public Package FindPackage(string packageFullName)
        {
            return PackageStore.Find(packageFullName);
        }

        public IEnumerable<Package> FindPackages()
        {
            return PackageStore.FindAll(record => true);
        }

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return PackageStore.FindAll(record => string.Equals(record.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<Package> FindPackages(string packageName, string packagePublisher)
        {
            return PackageStore.FindAll(record =>
                string.Equals(record.Name, packageName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(record.Publisher, packagePublisher, StringComparison.OrdinalIgnoreCase));
        }

        // An empty user security ID means the current user.
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            string user = string.IsNullOrEmpty(userSecurityId) ? HostUser.SecurityId : userSecurityId;
            return PackageStore.FindAll(record => record.Users.Contains(user));
        }

        // Null when the package is not installed for the user; an empty ID means the current user.
        public Package FindPackageForUser(string userSecurityId, string packageFullName)
        {
            string user = string.IsNullOrEmpty(userSecurityId) ? HostUser.SecurityId : userSecurityId;
            return PackageStore.UsersOf(packageFullName).Exists(known => string.Equals(known, user, StringComparison.OrdinalIgnoreCase))
                ? PackageStore.Find(packageFullName)
                : null;
        }

        public IEnumerable<PackageUserInformation> FindUsers(string packageFullName)
        {
            var users = new List<PackageUserInformation>();
            foreach (string user in PackageStore.UsersOf(packageFullName))
            {
                users.Add(new PackageUserInformation(user, PackageInstallState.Installed));
            }
            return users;
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> StagePackageAsync(
            Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Deploy(packageUri, dependencyPackageUris, null);
        }

        // Stages the package and its dependencies and registers them for the current user.
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(
            Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Deploy(packageUri, dependencyPackageUris, HostUser.SecurityId);
        }

        // Reads the dependencies and the package from their manifests; the operation stages them in
        // that order and, when a user is given, registers each for that user.
        private static IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Deploy(
            Uri packageUri, IEnumerable<Uri> dependencyPackageUris, string user)
        {
            return DeploymentOperation.Start(() =>
            {
                if (packageUri == null)
                {
                    throw new ArgumentNullException(nameof(packageUri));
                }
                var packages = new List<PackageRecord>();
                if (dependencyPackageUris != null)
                {
                    foreach (Uri dependencyUri in dependencyPackageUris)
                    {
                        packages.Add(PackageManifest.Read(dependencyUri));
                    }
                }
                packages.Add(PackageManifest.Read(packageUri));
                return () =>
                {
                    foreach (PackageRecord package in packages)
                    {
                        PackageStore.Stage(package);
                        if (user != null)
                        {
                            PackageStore.Register(package.FullName, user);
                        }
                    }
                };
            });
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RegisterPackageByFullNameAsync(
            string mainPackageFullName, IEnumerable<string> dependencyPackageFullNames, DeploymentOptions deploymentOptions)
        {
            string user = HostUser.SecurityId;
            return DeploymentOperation.Start(() => () =>
            {
                if (dependencyPackageFullNames != null)
                {
                    foreach (string dependency in dependencyPackageFullNames)
                    {
                        PackageStore.Register(dependency, user);
                    }
                }
                PackageStore.Register(mainPackageFullName, user);
            });
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName)
        {
            return RemovePackageAsync(packageFullName, RemovalOptions.None);
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(
            string packageFullName, RemovalOptions removalOptions)
        {
            string user = HostUser.SecurityId;
            bool allUsers = (removalOptions & RemovalOptions.RemoveForAllUsers) != 0;
            return DeploymentOperation.Start(() => () => PackageStore.Remove(packageFullName, user, allUsers));
        }
    }

    // One deployment call. The work has two steps: a preparation that may run long (reading the
    // package) and returns the change to make, and that change, which is made only if the
    // operation has not been cancelled by then. Either step throwing ends the operation in Error.
    internal sealed class DeploymentOperation : IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>
    {
        private readonly object sync = new object();
        private AsyncStatus status = AsyncStatus.Started;
        private AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> completed;
        private bool handlerCalled;
        private DeploymentResult result;
        private Exception errorCode;
        private bool closed;

        private DeploymentOperation()
        {
        }

        internal static DeploymentOperation Start(Func<Action> prepare)
        {
            var operation = new DeploymentOperation();
            Task.Run(() => operation.Run(prepare));
            return operation;
        }

        public AsyncStatus Status
        {
            get
            {
                lock (sync)
                {
                    return status;
                }
            }
        }

        public Exception ErrorCode
        {
            get
            {
                lock (sync)
                {
                    return errorCode;
                }
            }
        }

        public AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> Completed
        {
            get
            {
                lock (sync)
                {
                    return completed;
                }
            }
            set
            {
                lock (sync)
                {
                    if (completed != null)
                    {
                        throw new InvalidOperationException("The Completed handler of an operation can be set only once.");
                    }
                    completed = value;
                }
                CallHandlerIfFinished();
            }
        }

        public DeploymentResult GetResults()
        {
            lock (sync)
            {
                if (closed)
                {
                    throw new ObjectDisposedException(nameof(DeploymentOperation));
                }
                if (status == AsyncStatus.Started)
                {
                    throw new InvalidOperationException("The operation has not finished.");
                }
                return result;
            }
        }

        public void Cancel()
        {
            lock (sync)
            {
                if (status != AsyncStatus.Started)
                {
                    return;
                }
                Finish(AsyncStatus.Canceled, new OperationCanceledException("The deployment operation was cancelled."));
            }
            CallHandlerIfFinished();
        }

        public void Close()
        {
            lock (sync)
            {
                if (status == AsyncStatus.Started)
                {
                    throw new InvalidOperationException("A running operation cannot be closed.");
                }
                closed = true;
            }
        }

        private void Run(Func<Action> prepare)
        {
            try
            {
                Action change = prepare();
                lock (sync)
                {
                    if (status == AsyncStatus.Started)
                    {
                        change();
                        Finish(AsyncStatus.Completed, null);
                    }
                }
            }
            catch (Exception ex)
            {
                lock (sync)
                {
                    if (status == AsyncStatus.Started)
                    {
                        Finish(AsyncStatus.Error, ex);
                    }
                }
            }
            CallHandlerIfFinished();
        }

        // Called under the lock.
        private void Finish(AsyncStatus finalStatus, Exception error)
        {
            status = finalStatus;
            errorCode = error;
            result = new DeploymentResult(error?.Message);
        }

        private void CallHandlerIfFinished()
        {
            AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> handler;
            AsyncStatus finalStatus;
            lock (sync)
            {
                if (status == AsyncStatus.Started || completed == null || handlerCalled)
                {
                    return;
                }
                handlerCalled = true;
                handler = completed;
                finalStatus = status;
            }
            handler(this, finalStatus);
        }
    }
}
