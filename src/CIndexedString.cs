using System;

namespace WinLibrarian
{
    public class CIndexedString
    {
        private int _index;
        private string _string;

        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public string Name
        {
            get { return _string; }
            set { _string = value; }
        }

        // constructors:
        public CIndexedString(string s)
        {
            int ival;
            string[] splitStr = s.Split(new char[] { ' ', '\t' });
            int.TryParse(splitStr[0], out ival);
            this.Index = ival;

            // Example: "12 Warm Pad" gives Index = 12 and Name = "Warm Pad " with a trailing space. A
            // single token leaves Name null, and repeated spaces add extra spaces.
            string sans_digits = null;
            for (int i = 1; i < splitStr.Length; i++)
            {
                sans_digits = sans_digits + splitStr[i] + " ";
            }
            this.Name = sans_digits;
        }

        public CIndexedString(int i, string s)
        {
            this.Index = i;
            this.Name = s;
        }
    }
}
