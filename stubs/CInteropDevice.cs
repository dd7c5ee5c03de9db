// A simulated synth, not a driver: it stands in for the managed wrapper of the synth's native
// driver, which is not here. It keeps four banks of 128 generated patches, an edit buffer and the
// current bank and program in memory, answers the program's requests through the callbacks it
// registers, and has only the members the program calls.
//
// Its sysex layout is its own, one patch per message of PatchLength bytes:
//   F0 7D type control bank program name[16] category genre params[ParamCount] F7
// type: 0 = the sound being played, 1 = program dump / flash write; control bit 0: flash
// first/last flag, bit 1: not patch data; bank 0 = none, 1-4 = A-D; every byte between F0 and
// F7 is 0-127. 0x7D is MIDI's manufacturer id for non-commercial use.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WinLibrarian
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceNotifyDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceStatusDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceAssetReceivedDelegate(Int32 len, IntPtr data);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceChecksumReceivedDelegate(UInt32 sum, Int32 bank, Int32 prog, Int32 block);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceBankChangedDelegate(UInt32 bank);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void DeviceProgChangedDelegate(UInt32 prog);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void InteropInternalErrorDelegate(IntPtr msg, int len);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void MsgRelayDelegate(uint msg, uint wParam, uint lParam);

    public class CInteropDevice
    {
        private const byte SysexStart = 0xF0;
        private const byte SysexEnd = 0xF7;
        private const byte ManufacturerId = 0x7D;

        private const int TypeOffset = 2;
        private const int ControlOffset = 3;
        private const int BankOffset = 4;
        private const int ProgOffset = 5;
        private const int NameOffset = 6;
        private const int NameLength = 16;
        private const int CategoryOffset = NameOffset + NameLength;
        private const int GenreOffset = CategoryOffset + 1;
        private const int ParamOffset = GenreOffset + 1;
        private const int ParamCount = 32;
        private const int PatchLength = ParamOffset + ParamCount + 1;

        private const int NumBanks = 4;
        private const int NumProgs = 128;

        private readonly object _Lock = new object();
        private bool _Connected = true;
        private bool _Protected = false;
        private readonly byte[,][] _Slots = new byte[NumBanks, NumProgs][];
        private byte[] _EditBuffer;
        private int _CurrentBank = 1;
        private int _CurrentProg = 0;

        private DeviceNotifyDelegate _Notify;
        private DeviceStatusDelegate _Status;
        private DeviceAssetReceivedDelegate _AssetReceived;
        private DeviceChecksumReceivedDelegate _ChecksumReceived;
        private DeviceBankChangedDelegate _BankChanged;
        private DeviceProgChangedDelegate _ProgChanged;
        private InteropInternalErrorDelegate _InternalError;
        private MsgRelayDelegate _MsgRelay;

        /// <summary>
        /// Fills every slot with a generated patch of its own name; the window handle is not
        /// needed by the simulation.
        /// </summary>
        public CInteropDevice(IntPtr hwnd)
        {
            for (int b = 0; b < NumBanks; b++)
            {
                for (int p = 0; p < NumProgs; p++)
                    _Slots[b, p] = GeneratePatch(b + 1, p);
            }
            _EditBuffer = GetSlot(_CurrentBank, _CurrentProg);
        }

        private static byte[] GeneratePatch(int bank, int prog)
        {
            byte[] sysex = new byte[PatchLength];
            sysex[0] = SysexStart;
            sysex[1] = ManufacturerId;
            sysex[TypeOffset] = 1;
            sysex[BankOffset] = (byte)bank;
            sysex[ProgOffset] = (byte)prog;
            WriteName(sysex, string.Format("Sim {0}{1:000}", "ABCD"[bank - 1], prog));
            sysex[CategoryOffset] = (byte)(prog % 8);
            sysex[GenreOffset] = (byte)(bank % 4);
            uint seed = (uint)(bank * NumProgs + prog) * 2654435761u;
            for (int i = 0; i < ParamCount; i++)
            {
                seed = seed * 1103515245u + 12345u;
                sysex[ParamOffset + i] = (byte)((seed >> 16) & 0x7F);
            }
            sysex[PatchLength - 1] = SysexEnd;
            return sysex;
        }

        private byte[] GetSlot(int bank, int prog)
        {
            return (byte[])_Slots[bank - 1, prog].Clone();
        }

        private static bool IsValidMessage(byte[] data, int offset)
        {
            if (data[offset] != SysexStart || data[offset + 1] != ManufacturerId ||
                data[offset + PatchLength - 1] != SysexEnd)
                return false;
            for (int i = offset + 1; i < offset + PatchLength - 1; i++)
            {
                if (data[i] > 0x7F)
                    return false;
            }
            return true;
        }

        private static void WriteName(byte[] sysex, string name)
        {
            for (int i = 0; i < NameLength; i++)
            {
                char c = (name != null && i < name.Length) ? name[i] : ' ';
                sysex[NameOffset + i] = (byte)((c >= ' ' && c < 0x7F) ? c : '?');
            }
        }

        private static void Stamp(byte[] sysex, int type, int control, int bank, int prog)
        {
            sysex[TypeOffset] = (byte)(type & 0x7F);
            sysex[ControlOffset] = (byte)(control & 0x7F);
            sysex[BankOffset] = (byte)(bank & 0x7F);
            sysex[ProgOffset] = (byte)(prog & 0x7F);
        }

        #region Callback registration
        private static T Wrap<T>(IntPtr fp) where T : class
        {
            return fp == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(fp, typeof(T)) as T;
        }

        public void RegisterDeviceNotificationCallback(IntPtr fp) { _Notify = Wrap<DeviceNotifyDelegate>(fp); }
        public void RegisterStatusChangedCallback(IntPtr fp) { _Status = Wrap<DeviceStatusDelegate>(fp); }
        public void RegisterAssetReceivedCallback(IntPtr fp) { _AssetReceived = Wrap<DeviceAssetReceivedDelegate>(fp); }
        public void RegisterChecksumReceivedCallback(IntPtr fp) { _ChecksumReceived = Wrap<DeviceChecksumReceivedDelegate>(fp); }
        public void RegisterBankChangedCallback(IntPtr fp) { _BankChanged = Wrap<DeviceBankChangedDelegate>(fp); }
        public void RegisterProgChangedCallback(IntPtr fp) { _ProgChanged = Wrap<DeviceProgChangedDelegate>(fp); }
        public void RegisterInternalErrorCallback(IntPtr fp) { _InternalError = Wrap<InteropInternalErrorDelegate>(fp); }

        /// <summary>
        /// Kept only: the simulated synth sends no window messages.
        /// </summary>
        public void RegisterWinMsgCallback(IntPtr fp) { _MsgRelay = Wrap<MsgRelayDelegate>(fp); }
        #endregion

        #region Callbacks, always called outside the lock
        private void SendAsset(byte[] sysex)
        {
            DeviceAssetReceivedDelegate cb = _AssetReceived;
            if (cb == null)
                return;
            IntPtr mem = Marshal.AllocHGlobal(sysex.Length);
            try
            {
                Marshal.Copy(sysex, 0, mem, sysex.Length);
                cb(sysex.Length, mem);
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }

        private void SendChecksum(uint sum, int bank, int prog)
        {
            DeviceChecksumReceivedDelegate cb = _ChecksumReceived;
            if (cb != null)
                cb(sum, bank, prog, 0);
        }

        private void SendSelection(int bank, int prog)
        {
            DeviceBankChangedDelegate bcb = _BankChanged;
            if (bcb != null)
                bcb((uint)bank);
            DeviceProgChangedDelegate pcb = _ProgChanged;
            if (pcb != null)
                pcb((uint)prog);
        }
        #endregion

        #region State
        public bool IsConnectedToHardware()
        {
            lock (_Lock)
                return _Connected;
        }

        public bool DeviceIsProtected()
        {
            lock (_Lock)
                return _Protected;
        }

        public string GenerateAboutString()
        {
            return "WinLibrarian\n\nDevice: simulated synth (no hardware driver), " +
                NumBanks + " banks of " + NumProgs + " programs.";
        }
        #endregion

        #region Sysex format
        public int GetPatchSysexLength()
        {
            return PatchLength;
        }

        /// <summary>
        /// The number of whole messages in data, or 0 when any part of it is not one.
        /// </summary>
        public int IsValidPatchData(byte[] data, int len)
        {
            if (data == null || len <= 0 || len > data.Length || len % PatchLength != 0)
                return 0;
            for (int offset = 0; offset < len; offset += PatchLength)
            {
                if (!IsValidMessage(data, offset))
                    return 0;
            }
            return len / PatchLength;
        }

        public void ExtractOneSysexMessage(byte[] data, int index, byte[] dest)
        {
            Array.Copy(data, index * PatchLength, dest, 0, PatchLength);
        }

        public int ExtractMessageControlFromAsset(byte[] sysex)
        {
            return (sysex[TypeOffset] << 24) | (sysex[ControlOffset] << 16) |
                (sysex[BankOffset] << 8) | sysex[ProgOffset];
        }

        public void InsertMessageControlInAsset(int control, byte[] sysex)
        {
            Stamp(sysex, control >> 24, control >> 16, control >> 8, control);
        }

        public string ExtractNameFromAsset(byte[] sysex)
        {
            return Encoding.ASCII.GetString(sysex, NameOffset, NameLength).TrimEnd(' ');
        }

        public int ExtractCategoryFromAsset(byte[] sysex)
        {
            return sysex[CategoryOffset];
        }

        public int ExtractGenreFromAsset(byte[] sysex)
        {
            return sysex[GenreOffset];
        }

        public void InsertNameInAsset(string name, byte[] sysex)
        {
            WriteName(sysex, name);
        }

        /// <summary>
        /// An index the lists don't know (-1) is kept to 7 bits like every data byte.
        /// </summary>
        public void InsertCategoryInAsset(int category, byte[] sysex)
        {
            sysex[CategoryOffset] = (byte)(category & 0x7F);
        }

        public void InsertGenreInAsset(int genre, byte[] sysex)
        {
            sysex[GenreOffset] = (byte)(genre & 0x7F);
        }

        /// <summary>
        /// Covers name, category, genre and parameters, so the header and control bytes don't
        /// change it.
        /// </summary>
        public UInt32 CalculateChecksumFromPatchSysex(byte[] sysex)
        {
            UInt32 sum = 0;
            for (int i = NameOffset; i < PatchLength - 1; i++)
            {
                sum = sum * 31 + sysex[i];
            }
            return sum;
        }
        #endregion

        #region Requests
        public void RequestCurrentPatchSelection()
        {
            int bank, prog;
            lock (_Lock)
            {
                bank = _CurrentBank;
                prog = _CurrentProg;
            }
            SendSelection(bank, prog);
        }

        public void SelectPatch(int bank, int prog)
        {
            if (bank < 1 || bank > NumBanks || prog < 0 || prog >= NumProgs)
                return;
            lock (_Lock)
            {
                _CurrentBank = bank;
                _CurrentProg = prog;
                _EditBuffer = GetSlot(bank, prog);
            }
            SendSelection(bank, prog);
        }

        public void RequestForegroundPatch()
        {
            byte[] sysex;
            lock (_Lock)
                sysex = (byte[])_EditBuffer.Clone();
            Stamp(sysex, 0, 0, 0, 0);
            SendAsset(sysex);
        }

        /// <summary>
        /// Only follows a send to RAM on the real unit; the simulation has nothing to answer.
        /// </summary>
        public void SpoofForegroundRequest()
        {
        }

        public void RequestSpecificPatch(int bank, int prog)
        {
            if (bank < 1 || bank > NumBanks || prog < 0 || prog >= NumProgs)
                return;
            byte[] sysex;
            lock (_Lock)
                sysex = GetSlot(bank, prog);
            Stamp(sysex, 1, 0, bank, prog);
            SendAsset(sysex);
        }

        public void RequestMultipleChecksumsForBank(int first)
        {
            for (int b = Math.Max(first, 1); b <= NumBanks; b++)
            {
                for (int p = 0; p < NumProgs; p++)
                {
                    uint sum;
                    lock (_Lock)
                        sum = CalculateChecksumFromPatchSysex(GetSlot(b, p));
                    SendChecksum(sum, b, p);
                }
            }
        }

        public void RequestDeviceStatus()
        {
            DeviceStatusDelegate cb = _Status;
            if (cb != null)
                cb();
        }

        /// <summary>
        /// A current-patch message becomes the edit buffer; a program dump for banks A-D is
        /// stored unless protected, and its checksum follows. Anything else is ignored.
        /// </summary>
        public void SendSysexToDevice(byte[] sysex)
        {
            if (IsValidPatchData(sysex, sysex.Length) != 1)
                return;
            int type = sysex[TypeOffset];
            int bank = sysex[BankOffset];
            int prog = sysex[ProgOffset];
            if (type == 0)
            {
                lock (_Lock)
                    _EditBuffer = (byte[])sysex.Clone();
                return;
            }
            if (type != 1 || bank < 1 || bank > NumBanks || prog >= NumProgs)
                return;
            lock (_Lock)
            {
                if (_Protected)
                    return;
                _Slots[bank - 1, prog] = (byte[])sysex.Clone();
            }
            SendChecksum(CalculateChecksumFromPatchSysex(sysex), bank, prog);
        }

        public void WriteMetadataToActivePatch(byte[] asciiName, int genre, int category)
        {
            lock (_Lock)
            {
                WriteName(_EditBuffer, Encoding.ASCII.GetString(asciiName));
                InsertGenreInAsset(genre, _EditBuffer);
                InsertCategoryInAsset(category, _EditBuffer);
            }
        }
        #endregion
    }
}
