namespace RALLAVIO.Core.Security;

/// <summary>
/// What a paired device may do. Grants name them in lowercase; requests parse them in any case.
/// </summary>
public enum DevicePermission
{
    View,
    InputMouse,
    InputKeyboard,
    ClipboardText,
    Pointer,
    Text,
    Shortcuts,
    Filesystem
}
