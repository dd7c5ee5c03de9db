/*
 * Models a synth patch as a bindable object that holds raw sysex bytes plus a name, genre,
 * category and program index, and moves it to and from the device. Patches are built from sysex
 * through CSysExHelper, which reads the name, genre, category and program number. Before a send,
 * SendToDevice copies the bytes, writes the current name, genre, category, bank, program and
 * destination into the copy, flags the main window busy and passes the copy to the interop device.
 * GenIx/Genre and CatIx/Category keep each index and its text in step through lookup tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace WinLibrarian
{
    /// <summary>
    /// PropertyChanged is raised only for IsActivePatch, Index, Name, Genre and Category; changes
    /// to RawPatch, ParentId and Location are not announced.
    /// </summary>
    public class Patch : INotifyPropertyChanged
    {
        private bool _is_active_patch;
        public bool IsActivePatch
        {
            get { return _is_active_patch; }
            set
            {
                _is_active_patch = value;
                this.OnPropertyChanged("IsActivePatch");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }

        private String _location = "local";

        public Patch(int _index, String name, int gen_ix, int cat_ix)
        {
            Index = _index;
            Name = name;
            GenIx = gen_ix;
            CatIx = cat_ix;

            // Every constructor call takes a fresh uid from the global generator, so two patches
            // built from identical fields still differ in Uid.
            _uid = Glob.Get().IndexGenerator.Next;
        }

        /// <summary>
        /// Delegates with index 0, an empty name and genre and category index 0, so it also
        /// consumes a uid and runs both lookups for index 0.
        /// </summary>
        public Patch() : this(0, String.Empty, 0, 0) { }

        public void SetActualBanknoAndPrognoInSysex(int b, int p)
        {            
            // No copy is made here, unlike SendToDevice: sx refers to the stored array, so the
            // control data is rewritten in this patch's own bytes.
            byte[] sx = RawPatch;
            CInteropDevice dc = CInteropAccessor.Get();
            CSysExHelper h = new CSysExHelper(ref sx, ref dc)
            {
                BankNo = b,
                ProgNo = p
            };
            // Bank 0 targets RAM and any other bank targets flash, so b=0 gives Ram and b=3 gives
            // Flash.
            h.SetDest(b == 0 ? CSysExHelper.SysexDest.Ram : CSysExHelper.SysexDest.Flash);
            h.SetControlDataInSysex();
        }

        public static Patch CreateFromSysex(ref byte[] sysex)
        {
            CInteropDevice dc = CInteropAccessor.Get();
            CSysExHelper h = new CSysExHelper(ref sysex, ref dc);
            // Index is taken from the program number in the sysex. The array is stored as given,
            // so the caller's buffer and the patch share it.
            Patch p = new Patch(0, h.Name, h.Genre, h.Category)
            {
                RawPatch = sysex,
                Index = h.ProgNo
            };
            return p;
        }

        public static Patch Clone(Patch oldp)
        {
            // The constructor gives the clone a new uid, and the bytes are deep-copied so edits to
            // either patch stay separate. Location and IsActivePatch keep their defaults.
            Patch p = new Patch(oldp.Index, oldp.Name, oldp.GenIx, oldp.CatIx);
            byte[] copy = new byte[oldp.RawPatch.Length];
            oldp.RawPatch.CopyTo(copy, 0);
            p.RawPatch = copy;
            p.ParentId = oldp.ParentId;
            return p;
        }

        public static Patch Duplicate(Patch oldp)
        {
            // same as clone, but keeps the original uid
            Patch p = Patch.Clone(oldp);
            // Restores the source uid over the one the constructor assigned.
            p.ForceUid = oldp.Uid;
            return p;
        }

        public static Patch NewNullPatch()
        {
            byte[] nullpatch = CNullPatch.Clone().RawPatch;
            // Going through CreateFromSysex means the name, genre, category and index are read
            // from the null patch's bytes.
            return Patch.CreateFromSysex(ref nullpatch);
        }

        // System Exclusive Databyte Worker
        // -----------------------------------

        private static void CallDevConBusy()
        {
            Window1 w1 = (Window1)System.Windows.Application.Current.MainWindow;
            w1.SetDevConBusy();
        }

        private static void InvokeSetDevConBusy()
        {
            // BeginInvoke queues the busy flag on the UI thread without waiting, so a send started
            // from another thread is not blocked.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => CallDevConBusy()));
        }

        private static void SendToDevice(Patch p, Int32 bankno, Int32 progno, CSysExHelper.SysexDest dst)
        {
            // The stored RawPatch is left untouched; only the copy gets the bank, program,
            // destination and field values for this send.
            byte[] copy = new byte[p.RawPatch.Length];
            p.RawPatch.CopyTo(copy, 0);

            CInteropDevice dc = CInteropAccessor.Get();
            CSysExHelper h = new CSysExHelper(ref copy, ref dc)
            {
                BankNo = bankno,
                ProgNo = progno
            };
            // Name, genre and category may have been edited after loading, so writing them into
            // the copy makes the device receive the current values.
            h.InsertFieldInSysex(p.GenIx, CSysExHelper.SysexField.Gen);
            h.InsertFieldInSysex(p.CatIx, CSysExHelper.SysexField.Cat);
            h.InsertFieldInSysex(p.Name, CSysExHelper.SysexField.Name);
            h.SetDest(dst);
            InvokeSetDevConBusy();
            h.SetControlDataInSysex();
            dc.SendSysexToDevice(copy);
        }

        public static void SendToRam(Patch p)
        {
            // RAM sends always use bank 0 and program 0.
            Patch.SendToDevice(p, 0, 0, CSysExHelper.SysexDest.Ram);
        }

        public static void SendToFlash(Patch p, Int32 bankno, Int32 progno)
        {
            Patch.SendToDevice(p, bankno, progno, CSysExHelper.SysexDest.Flash);
        }

        // Properties
        // ----------
        private UInt32 _uid;
        public UInt32 Uid { get { return _uid; } }
        public UInt32 ForceUid { set { _uid = value; } }

        private Int32 index;
        public Int32 Index
        {
            get
            {
                return this.index;
            }
            set
            {
                this.index = value;
                this.OnPropertyChanged("Index");
            }
        }

        private String _name;
        public String Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
                this.OnPropertyChanged("Name");
            }
        }

        private byte[] _rawdata;
        public byte[] RawPatch
        {
            get
            {
                return this._rawdata;
            }
            set
            {
                this._rawdata = value;
            }
        }

        public String StringPatch
        {
            get
            {
                // A null or empty array reads as "" and otherwise as base64. Setting "" stores an
                // empty array, and an invalid base64 string throws FormatException.
                return RawToString(this._rawdata);
            }
            set
            {
                this._rawdata = StringToRaw(value);
            }
        }

        private String RawToString(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                return "";
            return Convert.ToBase64String(raw);
        }

        private byte[] StringToRaw(String s)
        {
            return Convert.FromBase64String(s);
        }

        private UInt32 _parentId;
        public UInt32 ParentId
        {
            get
            {
                return this._parentId;
            }
            set
            {
                this._parentId = value;
            }
        }

        public String Location
        {
            get
            {
                return this._location;
            }
            set
            {
                this._location = value;
            }
        }

        private string _genre;
        private string _category;
        private Int32 _catix, _genix;
        public Int32 GenIx
        {
            get
            {
                return this._genix;
            }
            set
            {
                this._genix = value;
                // The Genre setter recomputes _genix from the looked-up name, so the stored index
                // can differ from the assigned value if the table maps several indexes to one
                // name. The notification is raised under "Genre" only.
                Genre = CGenre.Get.Lookup(_genix);
            }
        }

        public String Genre
        {
            get
            {
                return this._genre;
            }
            set
            {
                this._genre = value;
                this._genix = CGenre.Get.FunctionalIndexOf(value);
                this.OnPropertyChanged("Genre");
            }
        }

        public Int32 CatIx
        {
            get
            {
                return this._catix;
            }
            set
            {
                this._catix = value;
                // Mirrors GenIx: _catix is recomputed from the looked-up name, and only "Category"
                // is notified.
                Category = CCategory.Get.Lookup(_catix);
            }
        }

        public String Category
        {
            get
            {
                return this._category;
            }
            set
            {
                this._category = value;
                _catix = CCategory.Get.FunctionalIndexOf(value);
                this.OnPropertyChanged("Category");
            }
        }

        public UInt32 Checksum
        {
            get
            {
                // Recomputed from the current RawPatch on every read, with nothing cached.
                return CInteropAccessor.Get().CalculateChecksumFromPatchSysex(RawPatch);
            }
        }
    }
}
