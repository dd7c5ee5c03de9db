/*
 * Carries a checksum value together with a bank number, a program number and a block flag as a
 * plain mutable holder; the empty constructor leaves zero, zero, zero and false for properties set
 * later.
 */
namespace WinLibrarian
{
    public class ChecksumStruct
    {
        uint _sum;
        int _bank;
        int _prog;
        bool _block;
        public uint Sum { get { return _sum; } set { _sum = value; } }
        public int Bank { get { return _bank; } set { _bank = value; } }
        public int Prog { get { return _prog; } set { _prog = value; } }
        public bool Block { get { return _block; } set { _block = value; } }
        public ChecksumStruct() { }
        public ChecksumStruct(uint sum, int bank, int prog, bool block) 
        {
            // convenience constructor
            Sum = sum;
            Bank = bank;
            Prog = prog;
            Block = block;
        }
    }
}
