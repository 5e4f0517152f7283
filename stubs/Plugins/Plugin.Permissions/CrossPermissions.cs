// Stand-in for the Plugin.Permissions package (not served): the phone's permission store.
// Each permission's state lives in Permissions.Status, where the phone host reads and sets it;
// a request for a permission not yet decided asks Permissions.Ask (the person at the phone),
// and without one it is denied.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
        Unknown
    }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new Permissions();
    }

    public class Permissions : IPermissions
    {
        /// <summary>The device's state of each permission; a missing one is Unknown (not asked yet).</summary>
        public static Dictionary<Permission, PermissionStatus> Status { get; } = new Dictionary<Permission, PermissionStatus>();

        /// <summary>The prompt shown for a permission not decided yet; its answer is stored.</summary>
        public static Func<Permission, Task<PermissionStatus>> Ask { get; set; }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            lock (Status)
            {
                return Task.FromResult(Status.TryGetValue(permission, out var status) ? status : PermissionStatus.Unknown);
            }
        }

        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                var status = await CheckPermissionStatusAsync(permission);
                if (status == PermissionStatus.Unknown)
                {
                    status = Ask != null ? await Ask(permission) : PermissionStatus.Denied;
                    lock (Status) Status[permission] = status;
                }
                results[permission] = status;
            }
            return results;
        }
    }
}
