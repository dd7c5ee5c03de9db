using System.Collections.Generic;
using System.Linq;

namespace WinLibrarian
{
    /// <summary>
    /// This class wraps a list of CIndexedStrings which will be used by the
    /// various comboBoxes, and a number of other things.
    /// This just adds little bits of computations that WPF items need
    /// </summary>
    public class CGenCat
    {
        /// <summary>
        /// LCIS must be assigned before Add or any lookup. CCategory and CGenre do this in their
        /// constructors.
        /// </summary>
        private List<CIndexedString> _lcis;

        public List<CIndexedString> LCIS
        {
            get { return _lcis; }
            set { _lcis = value; }
        }

        public void Add(CIndexedString cis)
        {
            LCIS.Add(cis);
        }

        /// <summary>
        /// Returns the name of the first entry with this device index, or null when none matches.
        /// </summary>
        public string Lookup(int index)
        {
            foreach (CIndexedString cis in LCIS)
            {
                if (cis.Index == index)
                {
                    return cis.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Entries with Index = 5 and 9, matching the second, give 1, not 9. Returns -1 when absent.
        /// </summary>
        public int DisplayIndexOf(string name)
        {
            int lix = 0;

            foreach (CIndexedString cis in LCIS)
            {
                if (cis.Name == name)
                {
                    // cis.Index is the device functional index.
                    // The list index, however , is relevant here.
                    return lix;
                }
                lix++;
            }
            return -1;
        }

        /// <summary>
        /// Returns the device index of the first exact name match, or -1. Names built from one
        /// string end in a space, which must match too.
        /// </summary>
        public int FunctionalIndexOf(string name)
        {
            foreach (CIndexedString cis in LCIS)
            {
                if (cis.Name == name)
                {
                    return cis.Index;
                }
            }
            return -1;
        }

        public enum GenCat { Gen, Cat, Neither};
    }

    
    internal class CCategory
        : CGenCat
    {
        private static CCategory _instance;

        private CCategory()
        {
            base.LCIS = new List<CIndexedString>();
        }

        /// <summary>
        /// Created on first access and shared afterwards. The list starts empty and is filled by
        /// callers.
        /// </summary>
        public static CCategory Get
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CCategory();
                }
                return _instance;
            }
        }
    }

    internal class CGenre
       : CGenCat
    {
        private static CGenre _instance;

        private CGenre()
        {
            base.LCIS = new List<CIndexedString>();
        }
        public static CGenre Get
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CGenre();
                }
                return _instance;
            }
        }
    }
}
