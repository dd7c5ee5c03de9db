/*
 * Keeps numbered name tables for categories and genres. Each entry pairs an integer index with a
 * name, and lookups scan the list in order, so the first match wins. Each table is a lazily
 * created single instance.
 */
using System;
using System.Collections.Generic;

namespace WinLibrarian
{
    public class CIndexedString
    {
        private int _index;
        private string _string;
        public int Index { get { return _index; } set { _index = value; } }
        public string Name { get { return _string; } set { _string = value; } }

        /// <summary>
        /// Parses text like "3 Bass Lead": the first space- or tab-separated token becomes Index 3
        /// (0 if it is not a number), and the rest becomes Name "Bass Lead " with a trailing space.
        /// </summary>
        public CIndexedString(string s)
        {
            int x = 0;
            string[] a = s.Split(new char[] { ' ', '\t' });
            int.TryParse(a[0], out x);
            Index = x;
            // Starting from null leaves Name null when the text has no token after the index.
            string b=null;
            for (int i = 1; i < a.Length; i++)
            {
                b += a[i];
                b += ' ';
            }
            Name = b;


            
        }

        public CIndexedString(int i,string s) { Index = i; Name = s; }


    }

    public class CGenCat
    {
        public enum GenCat { Gen, Cat, Neither };

        private List<CIndexedString> _lcis; public List<CIndexedString> LCIS { get { return _lcis; } set { _lcis = value; } }
        public void Add(CIndexedString cis) { LCIS.Add(cis); }
        public string Lookup(int index) //. expensive serial search
        {
            foreach (CIndexedString a in LCIS)
                if (a.Index == index)
                    return a.Name;
            return null;
        }
        /// <summary>
        /// With entries (5,"Pad") then (9,"Lead"), this returns 1 for "Lead" where
        /// FunctionalIndexOf returns 9, and -1 if the name is absent. Names must match exactly,
        /// including any trailing space left by parsing.
        /// </summary>
        public int DisplayIndexOf(string name)//. expensive
        {
            // we have to return the index in the lookup list not the actual index of the strings
            int i = 0;
            foreach (CIndexedString a in LCIS)
            {
                if (a.Name == name)
                    return i;
                ++i;
            }
            return -1;
        }
        public int FunctionalIndexOf(string name)
        {
            foreach (CIndexedString a in LCIS)
                if (a.Name == name)
                    return a.Index;
            return -1;
        }

    }

    class CCategory:CGenCat
    {
        private static CCategory _instance;
        public static CCategory Get//. to enforce singleton
        {
            get
            {
                if (_instance == null)
                    _instance = new CCategory();
                return _instance;
            }
        }

        /// <summary>
        /// Starts with an empty list that Add fills.
        /// </summary>
        CCategory()
        {
            LCIS = new List<CIndexedString>();
        }

    }

    class CGenre:CGenCat
    {
        private static CGenre _instance;
        public static CGenre Get//. to enforce singleton
        {
            get
            {
                if (_instance == null)
                    _instance = new CGenre();
                return _instance;
            }
        }

        CGenre()
        {
            LCIS = new List<CIndexedString>();
        }

    }
}
