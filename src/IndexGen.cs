/*
 * Produces increasing unsigned ids.
 */
namespace WinLibrarian
{
    public class IndexGen
    {
        private uint _index;

        public IndexGen()
        {
            _index = 0;
        }

        public uint Next
        {
            get
            {
                // Each read advances the counter first, so the first id is 1.
                _index++;
                return _index;
            }
        }
    }
}
