using Microsoft.Win32;

namespace BriviMex.Shared
{
    /// <summary>Why the window locks the vault on its own; None for events that need no lock.</summary>
    public enum LockReason
    {
        None = 0,
        SessionLock,
        SessionLogoff,
        RemoteDisconnect,
        ConsoleDisconnect,
        Suspend,
        SessionEnding
    }

    /// <summary>Maps the operating system's session and power events to lock reasons.</summary>
    public static class LockEvents
    {
        public static LockReason FromSessionSwitch(SessionSwitchReason reason)
        {
            switch (reason)
            {
                case SessionSwitchReason.SessionLock: return LockReason.SessionLock;
                case SessionSwitchReason.SessionLogoff: return LockReason.SessionLogoff;
                // Someone else may take over the screen after a disconnect, so it locks like a
                // screen lock does.
                case SessionSwitchReason.RemoteDisconnect: return LockReason.RemoteDisconnect;
                case SessionSwitchReason.ConsoleDisconnect: return LockReason.ConsoleDisconnect;
                // Unlock, logon and connects only bring the user back; the vault stays as it is.
                default: return LockReason.None;
            }
        }

        public static LockReason FromPowerMode(PowerModes mode)
        {
            // Resume and battery status changes need no lock: the vault was locked on suspend.
            return mode == PowerModes.Suspend ? LockReason.Suspend : LockReason.None;
        }

        public static bool ShouldLock(LockReason reason)
        {
            return reason != LockReason.None;
        }
    }
}
