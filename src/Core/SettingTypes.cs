namespace CyriBex.Core
{
    public enum SettingPolicy { Personal, Local, Free, ServerLockable, ServerControlled, PlayerCheat }

    public enum SettingKind { Toggle, Slider, Choice, Text, Key, Button }

    // Names are written to cyribex.permissions.txt.
    public enum SettingPermission { Everyone = 0, Admins = 1 }

    public enum BindResult { Ok, Unknown, Fixed, Reserved, Clash, GameKey }

    public enum KeyScope { Anywhere }

    // Sent by name in admin change replies.
    public enum AdminResult { None, Saved, Invalid, Unauthorized, UnverifiedTransport, Host, Self, Disconnected, UnknownAdmin, RateLimited, SaveFailed }
}
