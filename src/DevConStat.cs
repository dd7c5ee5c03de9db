using System;

namespace WinLibrarian
{
    /// <summary>
    /// Connection state flags shown in the status bar. The sync names are made of the same bits:
    /// a sync in progress shows as "Synchronising", a finished one as "Connected".
    /// </summary>
    [Flags]
    public enum DevConStat
    {
        Disconnected = 1 << 0,
        Connecting = 1 << 1,
        Connected = 1 << 2,
        Protected = 1 << 3,
        Busy = 1 << 4,

        OneWaySyncInPro = Connecting | Connected,
        OneWaySyncDone = Connected,
        DisProtOn = Protected,
    }
}
