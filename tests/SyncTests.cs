using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace WinLibrarian.Tests
{
    /// <summary>
    /// Tests for CSyncData's completion rule and for the checksum callbacks CInteropDevice raises
    /// through an unmanaged function pointer.
    /// </summary>
    public class SyncTests
    {
        [Fact]
        public void SyncIsDoneOnlyWhenEveryBankAndRequestHasAnswered()
        {
            CSyncData sync = new CSyncData();
            sync.Reset(true);
            Assert.True(sync.SyncInProgress);
            // Every bank but the last reaches the highest program index, NumProgsPerBank - 1,
            // while the last bank stops one short, so the sync must not count as done yet.
            for (int b = 0; b < Glob.Get().NumBanksPerDevice - 1; b++)
                sync.UpdateMaxima(b, Glob.Get().NumProgsPerBank - 1);
            sync.UpdateMaxima(Glob.Get().NumBanksPerDevice - 1, Glob.Get().NumProgsPerBank - 2);
            Assert.False(sync.MaxedOut());

            // Raising the last bank to the final index completes the maxima.
            sync.UpdateMaxima(Glob.Get().NumBanksPerDevice - 1, Glob.Get().NumProgsPerBank - 1);
            Assert.True(sync.MaxedOut());

            // A request without a matching receipt keeps MaxedOut false even when all maxima are
            // reached, and the receipt restores it.
            sync.AnotherPatchRequested();
            Assert.False(sync.MaxedOut());
            sync.AnotherPatchReceived();
            Assert.True(sync.MaxedOut());

            int req, rec;
            // Reset(false) clears both patch counts and ends the sync, so MaxedOut is false even
            // though the maxima were reached earlier.
            sync.Reset(false);
            sync.GetPatchCounts(out req, out rec);
            Assert.Equal(0, req + rec);
            Assert.False(sync.SyncInProgress);
            Assert.False(sync.MaxedOut());
        }

        [Fact]
        public void ChecksumSweepFromTheSynthCompletesTheSync()
        {
            CInteropDevice synth = new CInteropDevice(IntPtr.Zero);
            CSyncData sync = new CSyncData();
            sync.Reset(true);
            // As App.CheckChecksumArrivals does with each checksum the synth reports.
            DeviceChecksumReceivedDelegate received = (sum, bank, prog, block) => sync.UpdateMaxima(bank - 1, prog);
            // Only a raw pointer reaches the device side, so the delegate is kept reachable until
            // GC.KeepAlive at the end of the test.
            synth.RegisterChecksumReceivedCallback(Marshal.GetFunctionPointerForDelegate(received));

            synth.RequestMultipleChecksumsForBank(1);
            Assert.True(sync.MaxedOut());
            GC.KeepAlive(received);
        }

        [Fact]
        public void UploadedPatchChecksumMatchesTheLibraryCopy()
        {
            CInteropDevice synth = new CInteropDevice(IntPtr.Zero);
            byte[] library = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Glob.Get().ResourceDirName, Glob.Get().InitPatchSyxFileName));
            // The clone keeps the library bytes unchanged while the helper writes bank, program
            // and destination into the copy that is sent.
            byte[] sent = (byte[])library.Clone();
            CSysExHelper helper = new CSysExHelper(ref sent, ref synth) { BankNo = 4, ProgNo = 127 };
            helper.SetDest(CSysExHelper.SysexDest.Flash);
            helper.SetControlDataInSysex();

            uint reported = 0;
            int reportedBank = 0, reportedProg = 0;
            DeviceChecksumReceivedDelegate received = (sum, bank, prog, block) => { reported = sum; reportedBank = bank; reportedProg = prog; };
            synth.RegisterChecksumReceivedCallback(Marshal.GetFunctionPointerForDelegate(received));
            synth.SendSysexToDevice(sent);

            // The checksum of the unmodified library bytes must equal the one reported for the
            // sent copy.
            Assert.Equal(synth.CalculateChecksumFromPatchSysex(library), reported);
            Assert.Equal(4, reportedBank);
            Assert.Equal(127, reportedProg);
            GC.KeepAlive(received);
        }
    }
}
