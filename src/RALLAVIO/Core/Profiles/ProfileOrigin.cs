namespace RALLAVIO.Core.Profiles;

/// <summary>
/// Where a profile was loaded from; only User profiles are checked for shell actions.
/// </summary>
public enum ProfileOrigin { BuiltinVerified, User }
