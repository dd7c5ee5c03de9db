/*
 * Keeps one process-wide template patch, installed by Set or by a successful LoadFromFile, and
 * hands it out through Get and Clone. Get returns the stored object itself, so its ForceUid stamp
 * changes the shared template on each call. Clone builds a separate Patch from it. One of the
 * setters must run before Get, because Get dereferences the stored patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace WinLibrarian
{
    /// <summary>
    /// How to implement this: at startup, if an external file is
    /// deemed to be legit, replace the current NullPatch with one
    /// that is loaded from the external file.
    /// </summary>
    public class CNullPatch
    {
        private static Patch NullPatch;

        public static void Set(Patch p)
        {
            NullPatch = p;
        }

        public static Patch Get()
        {
            Patch p = NullPatch;
            // Each call, including the one inside Clone, takes a new number from the shared
            // generator.
            p.ForceUid = Glob.Get().IndexGenerator.Next; // this is a temp, to be reset later
            return p;
        }

        public static Patch Clone()
        {
            Patch p = Get();
            Patch res = new Patch() { CatIx = p.CatIx, GenIx = p.GenIx, Name = p.Name };

            // A separate byte array means that edits to the clone's raw data leave the template
            // untouched.
            Byte[] p2 = new byte[p.RawPatch.Length];
            p.RawPatch.CopyTo(p2, 0);
            res.RawPatch = p2;

            CInteropDevice
    Device = CInteropAccessor.Get();
            CSysExHelper hlpr = new CSysExHelper(ref p2, ref Device);
            return res;
        }

        public static bool LoadFromFile(string filename)
        {
            bool ok = false;
            string errorStr = "";
            try
            {
                byte[] data = File.ReadAllBytes(filename);

                if (data.Length != 0)
                {
                    // The device reports valid data as 1. Any other value rejects the file and
                    // keeps the current template.
                    bool valid = (CInteropAccessor.Get().IsValidPatchData(data, data.Length) == 1);
                    if (valid)
                    {
                        Patch loaded = Patch.CreateFromSysex(ref data);
                        if (loaded != null)
                        {
                            // The template is replaced only after the data validates and parses.
                            Set(loaded);
                            ok = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorStr = e.Message;
            }

            if (!ok)
            {
                // For an empty file, invalid data or a null parse, errorStr stays empty, so the
                // text ends at the colon.
                MessageBox.Show("Failed to load init patch file:" + errorStr, "MiniNova Librarian");
            }

            return ok;
        }

        protected CNullPatch() { }

    }
}
