using System;
using System.Collections.Generic;
using System.Windows;

namespace WinLibrarian
{
    // This class holds the current init patch for the current editor session.
    // For efficiency it just stores a Patch object, but
    // supports methods known from the CFactoryPatches class 
    // The Patch object also holds the checksum patch,
    // since checksum patches are compatible with init patches

    public class IndexGen
    {
        uint _index;
        /// <summary>
        /// Next pre-increments, so the values issued are 1, 2, 3, and so on.
        /// </summary>
        public IndexGen() { _index = 0; }//. start from 1
        public uint Next { get { return ++_index; } }
    }
    public class CNullPatch
    {
        private static Patch NullPatch;
        public static void Set(Patch p) { NullPatch = p; }

        /// <summary>
        /// Set or LoadFromFile must run first; otherwise setting ForceUid throws. Every call
        /// consumes a new uid.
        /// </summary>
        public static Patch Get()
        {
            // for bulk request support we make these unique every time we access this patch
            var p = NullPatch;
            p.ForceUid = Glob.Get().IndexGenerator.Next;
            return p;
       }
        // separate instance of init patch for use if we are doing bulk requests
        public static Patch Clone() {
            // Going through Get means the clone also consumes a uid.
            Patch n = Get();
            Patch p = new Patch();
            p.CatIx = n.CatIx;
            p.GenIx = n.GenIx;
            p.Name = n.Name;
            // RawPatch bytes are copied into a new array, so editing the clone's data leaves the
            // init patch's array untouched.
            byte[] b = new byte[n.RawPatch.Length];
            n.RawPatch.CopyTo(b, 0);
            p.RawPatch = b;

            // need for making copy of init patch for bulk request
            CInteropDevice d = CInteropAccessor.Get();
            CSysExHelper helper = new CSysExHelper(ref b, ref d);
            return p;
        }

        /// <summary>
        /// An empty file, data the device does not rate as exactly 1, a null parse result or any
        /// exception all keep the previous init patch. In those cases a message is shown and false
        /// is returned.
        /// </summary>
        public static bool LoadFromFile(string filename)
        {
            bool OK = false;
            string errmsg = "";
            try
            {
                // read all from file
                byte[] b = System.IO.File.ReadAllBytes(filename);
                if (b.Length > 0)
                {
                    CInteropDevice d = CInteropAccessor.Get();
                    if (d.IsValidPatchData(b, b.Length) == 1)
                    {
                        var p = Patch.CreateFromSysex(ref b);

                        if (p != null)
                        {
                            Set(p);
                            OK = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errmsg = e.Message;
            }
            if (!OK)
            {
                string msg = "Failed to load init patch file:" + errmsg;
                MessageBox.Show(msg, "ZalnoNia Librarian");
            }

            return OK;
        }

        protected CNullPatch() { }

    }
}
