/*
 * Plain data holder that pairs a patch checksum with its bank and program slot and a Block flag.
 */
using System;


namespace WinLibrarian
{
    /// <summary>
    /// Holds the checksum, bank, program and block state of a single patch.
    /// </summary>
    public class ChecksumStruct
    {
        private UInt32 _sum;

        private Int32  _Bank;

        private Int32  _Prog;

        private Boolean _Block;

        
        public UInt32 Sum { get { return this._sum; } set { this._sum = value; } }
        public Int32  Bank  { get { return this._Bank;  } set { this._Bank  = value; } }
        public Int32  Prog  { get { return this._Prog;  } set { this._Prog  = value; } }
        public Boolean Block { get { return this._Block; } set { this._Block = value; } }

        /// <summary>
        /// Leaves Sum, Bank and Prog at zero and Block false until the properties are set.
        /// </summary>
        public ChecksumStruct() { }

        public ChecksumStruct(UInt32 sum, Int32 bank, Int32 prog, Boolean block)
        {
            this.Sum   = sum;
            this.Bank  = bank;
            this.Prog  = prog;
            this.Block = block;
        }
    }
}
