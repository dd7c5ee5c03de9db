namespace WinLibrarian
{
    /// <summary>
    /// The operations that COpCheck is asked about.
    /// </summary>
    public enum Operation { NOP, Copy, Cut, Delete, Move, Create, Modify, Paste, Drop }
}
