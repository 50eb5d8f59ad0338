/*
 * Checks host operations against a permission set supplied at construction; Allows reports
 * membership, and Demand throws UnauthorizedAccessException naming the permission when it is
 * absent.
 */
namespace RALLAVIO.Core.Security;

/// <summary>Centralized capability enforcement point for host operations.</summary>
public sealed class PermissionGate
{
    private IReadOnlySet<DevicePermission> _permissions;

    public PermissionGate(IReadOnlySet<DevicePermission> permissions) => _permissions = permissions;

    public bool Allows(DevicePermission permission) => _permissions.Contains(permission);

    public void Demand(DevicePermission permission)
    {
        if (!Allows(permission)) throw new UnauthorizedAccessException($"Device permission {permission} is required.");
    }
}
