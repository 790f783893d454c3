// Stand-in for the WinRT shared package container API of Windows.Management.Deployment
// (SharedPackageContainerManager and its options, results and members; Windows 11 SDK projection,
// not served here). Only the members the agent calls. The containers are kept in memory for this
// process, one list for the machine; a manager for provisioning, the current user or another user
// sees the same list.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Windows.Management.Deployment
{
    public enum SharedPackageContainerOperationStatus
    {
        Success = 0,
        AlreadyExists = 2,
        PackageFamilyExistsInAnotherContainer = 3,
        NotFound = 4,
    }

    public enum SharedPackageContainerCreationCollisionOptions
    {
        FailIfExists = 0,
        MergeWithExisting = 1,
        ReplaceExisting = 2,
    }

    public sealed class SharedPackageContainerMember
    {
        public SharedPackageContainerMember(string packageFamilyName)
        {
            PackageFamilyName = packageFamilyName;
        }

        public string PackageFamilyName { get; }
    }

    public sealed class SharedPackageContainer
    {
        private readonly List<SharedPackageContainerMember> members;

        internal SharedPackageContainer(string id, string name, IEnumerable<SharedPackageContainerMember> members)
        {
            Id = id;
            Name = name;
            this.members = members.ToList();
        }

        public string Id { get; }

        public string Name { get; }

        public IList<SharedPackageContainerMember> GetMembers()
        {
            return members.ToList();
        }
    }

    public sealed class CreateSharedPackageContainerOptions
    {
        public IList<SharedPackageContainerMember> Members { get; } = new List<SharedPackageContainerMember>();

        public bool ForceAppShutdown { get; set; }

        public SharedPackageContainerCreationCollisionOptions CreateCollisionOption { get; set; }
    }

    public sealed class DeleteSharedPackageContainerOptions
    {
        public bool ForceAppShutdown { get; set; }

        public bool AllUsers { get; set; }
    }

    public sealed class CreateSharedPackageContainerResult
    {
        internal CreateSharedPackageContainerResult(SharedPackageContainerOperationStatus status, Exception extendedError)
        {
            Status = status;
            ExtendedError = extendedError;
        }

        public SharedPackageContainerOperationStatus Status { get; }

        public Exception ExtendedError { get; }
    }

    public sealed class DeleteSharedPackageContainerResult
    {
        internal DeleteSharedPackageContainerResult(SharedPackageContainerOperationStatus status, Exception extendedError)
        {
            Status = status;
            ExtendedError = extendedError;
        }

        public SharedPackageContainerOperationStatus Status { get; }

        public Exception ExtendedError { get; }
    }

    public sealed class SharedPackageContainerManager
    {
        private static readonly object Sync = new object();
        private static readonly List<SharedPackageContainer> Containers = new List<SharedPackageContainer>();

        private SharedPackageContainerManager()
        {
        }

        public static SharedPackageContainerManager GetDefault()
        {
            return new SharedPackageContainerManager();
        }

        public static SharedPackageContainerManager GetForUser(string userSid)
        {
            return new SharedPackageContainerManager();
        }

        public static SharedPackageContainerManager GetForProvisioning()
        {
            return new SharedPackageContainerManager();
        }

        public IList<SharedPackageContainer> FindContainers()
        {
            lock (Sync)
            {
                return Containers.ToList();
            }
        }

        // A family can be a member of one container only. A name already used fails, or is merged
        // or replaced, as the collision option says.
        public CreateSharedPackageContainerResult CreateContainer(string name, CreateSharedPackageContainerOptions options)
        {
            lock (Sync)
            {
                SharedPackageContainer existing = Containers.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                SharedPackageContainerCreationCollisionOptions collision = options.CreateCollisionOption;
                if (existing != null
                    && collision != SharedPackageContainerCreationCollisionOptions.MergeWithExisting
                    && collision != SharedPackageContainerCreationCollisionOptions.ReplaceExisting)
                {
                    return new CreateSharedPackageContainerResult(SharedPackageContainerOperationStatus.AlreadyExists,
                        new InvalidOperationException("A shared package container named " + name + " already exists."));
                }

                var families = new List<SharedPackageContainerMember>();
                if (existing != null && collision == SharedPackageContainerCreationCollisionOptions.MergeWithExisting)
                {
                    families.AddRange(existing.GetMembers());
                }
                foreach (SharedPackageContainerMember member in options.Members)
                {
                    if (!families.Any(m => string.Equals(m.PackageFamilyName, member.PackageFamilyName, StringComparison.OrdinalIgnoreCase)))
                    {
                        families.Add(member);
                    }
                }
                foreach (SharedPackageContainer other in Containers.Where(c => c != existing))
                {
                    foreach (SharedPackageContainerMember member in families)
                    {
                        if (other.GetMembers().Any(m => string.Equals(m.PackageFamilyName, member.PackageFamilyName, StringComparison.OrdinalIgnoreCase)))
                        {
                            return new CreateSharedPackageContainerResult(SharedPackageContainerOperationStatus.PackageFamilyExistsInAnotherContainer,
                                new InvalidOperationException("The package family " + member.PackageFamilyName + " is already in the container " + other.Name + "."));
                        }
                    }
                }

                string id = existing != null ? existing.Id : Guid.NewGuid().ToString("B").ToUpperInvariant();
                if (existing != null)
                {
                    Containers.Remove(existing);
                }
                Containers.Add(new SharedPackageContainer(id, name, families));
                return new CreateSharedPackageContainerResult(SharedPackageContainerOperationStatus.Success, null);
            }
        }

        public DeleteSharedPackageContainerResult DeleteContainer(string id, DeleteSharedPackageContainerOptions options)
        {
            lock (Sync)
            {
                SharedPackageContainer container = Containers.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (container == null)
                {
                    return new DeleteSharedPackageContainerResult(SharedPackageContainerOperationStatus.NotFound,
                        new ArgumentException("No shared package container has the ID " + id + "."));
                }
                Containers.Remove(container);
                return new DeleteSharedPackageContainerResult(SharedPackageContainerOperationStatus.Success, null);
            }
        }
    }
}
