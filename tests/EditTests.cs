/*
 * Checks how a patch's genre, category, name and routing reach its sysex bytes. Each test works on
 * a fresh copy of the shipped init patch and its own simulated synth. The genre and category test
 * first needs the shared lists that StartTests.LoadShippedLists fills from the shipped statics,
 * because no lookup can resolve before then.
 */
using System;
using System.IO;
using Xunit;

namespace WinLibrarian.Tests
{
    public class EditTests
    {
        /// <summary>
        /// ReadAllBytes gives a new array on each call, so one test's edits never reach another
        /// test.
        /// </summary>
        private static byte[] InitPatch()
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Glob.Get().ResourceDirName, Glob.Get().InitPatchSyxFileName));
        }

        [Fact]
        public void GenreAndCategoryFollowTheirIndexes()
        {
            StartTests.LoadShippedLists();
            // The test expects the last two arguments to be the genre and category indexes: 2 and
            // 9 resolve through the lists to the names compared below.
            Patch p = new Patch(0, "Patch", 2, 9);
            Assert.Equal(CGenre.Get.Lookup(2), p.Genre);
            Assert.Equal(CCategory.Get.Lookup(9), p.Category);

            p.Genre = CGenre.Get.Lookup(6);
            Assert.Equal(6, p.GenIx);
            p.Category = "No such category";
            // A name missing from the category list is expected to leave the index at -1.
            Assert.Equal(-1, p.CatIx);
        }

        [Fact]
        public void NameGenreAndCategoryAreWrittenIntoTheSysex()
        {
            CInteropDevice synth = new CInteropDevice(IntPtr.Zero);
            byte[] sysex = InitPatch();
            CSysExHelper helper = new CSysExHelper(ref sysex, ref synth);
            helper.Name = "Renamed";
            helper.Genre = 3;
            helper.Category = 12;

            // A second helper over the same array shows the values were stored in the bytes, not
            // only held by the first helper.
            CSysExHelper reread = new CSysExHelper(ref sysex, ref synth);
            Assert.Equal("Renamed", reread.Name);
            Assert.Equal(3, reread.Genre);
            Assert.Equal(12, reread.Category);

            // An index the lists don't know keeps the message whole.
            helper.Category = -1;
            // The message stays valid only while every byte between F0 and F7 is at most 0x7F, and
            // the stub's InsertCategoryInAsset masks -1 to 127.
            Assert.Equal(1, synth.IsValidPatchData(sysex, sysex.Length));
        }

        [Fact]
        public void ControlWordSaysWhereAPatchGoes()
        {
            CInteropDevice synth = new CInteropDevice(IntPtr.Zero);
            byte[] sysex = InitPatch();
            CSysExHelper helper = new CSysExHelper(ref sysex, ref synth) { BankNo = 2, ProgNo = 5 };
            helper.SetDest(CSysExHelper.SysexDest.Flash);
            helper.SetControlDataInSysex();

            CSysExHelper flash = new CSysExHelper(ref sysex, ref synth);
            Assert.True(flash.IsProgDump);
            Assert.True(flash.IsPatchData);
            Assert.Equal(2, flash.BankNo);
            Assert.Equal(5, flash.ProgNo);
            Assert.True(flash.IsMultiProgDump);
            Assert.False(flash.IsSingleProgDump);

            helper.SetDest(CSysExHelper.SysexDest.Free);
            helper.SetControlDataInSysex();
            Assert.True(new CSysExHelper(ref sysex, ref synth).IsSingleProgDump);

            helper.SetDest(CSysExHelper.SysexDest.Ram);
            helper.SetControlDataInSysex();
            CSysExHelper ram = new CSysExHelper(ref sysex, ref synth);
            Assert.True(ram.IsCurrentPatch);
            Assert.True(ram.IsPatchData);

            // Control bit 1 marks a program dump that carries no patch data.
            synth.InsertMessageControlInAsset(0x01020000, sysex);
            // By the stub's shifts, 0x01020000 writes type 1, control 2, bank 0 and program 0.
            Assert.False(new CSysExHelper(ref sysex, ref synth).IsPatchData);
        }
    }
}
