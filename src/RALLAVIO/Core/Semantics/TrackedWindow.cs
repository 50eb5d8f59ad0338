namespace RALLAVIO.Core.Semantics;

/// <summary>
/// A top-level window as profiles match it: its handle, process name, window class and title.
/// </summary>
public sealed record TrackedWindow(nint Handle, string Process, string ClassName, string Title);
