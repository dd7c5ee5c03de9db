/*
 * Tracks one sync pass: the highest program number recorded per bank, and the counts of patches
 * requested and received. MaxedOut reports completion once every bank has reached the last program
 * index and every request has been answered. Reset(true) starts a pass; the constructor calls
 * Reset(false).
 */
using System;


namespace WinLibrarian
{
    /// <summary>
    /// This class contains all sorts of sync-time data.
    /// Used in presentation/display tasks (txt>Status bar).
    /// </summary>
    /// 

    public class CSyncData
    {

        private bool  _sync_in_progress;

        public bool SyncInProgress
        {
            get { return _sync_in_progress; }
        }
        private Int32 _request_count;
        private Int32 _received_count;
     
        private Int32 _nBanks;
        private Int32 _ProgMax;

        /// <summary>
        /// This field initializer runs before the constructor body, and both read the same setting,
        /// so the array length matches _nBanks.
        /// </summary>
        private Int32[] _bank_maxima = new Int32[Glob.Get().NumBanksPerDevice];

        public CSyncData()
        {
            this._nBanks = Glob.Get().NumBanksPerDevice;
            // This is the last valid program index; for example, 128 programs per bank gives 127.
            this._ProgMax = Glob.Get().NumProgsPerBank - 1;
            this.Reset(false);
        }

        public bool MaxedOut()
        {
            for (int i = 0; i < _nBanks; i++)
            {
                // Reset leaves each bank at -1, so a bank with nothing recorded keeps the result
                // false.
                if (_bank_maxima[i] < _ProgMax)
                {
                    return false;
                }
            }

            return (this._request_count == this._received_count); // be sure.
        }


        public void UpdateMaxima(int bank, int prog)
        {
            // This overwrites rather than keeping a maximum, so a later, lower prog lowers the
            // bank's value. A bank outside the array throws IndexOutOfRangeException.
            _bank_maxima[bank] = prog;
        }
        public void AnotherPatchRequested()
        {
            ++this._request_count;
        }
        public void AnotherPatchReceived()
        {
            ++this._received_count;
        }

        public void Reset(bool syncing)
        {
            for (int i = 0; i < this._nBanks; ++i)
            {
                _bank_maxima[i] = -1;
            }

            // This is the only place that sets SyncInProgress.
            this._sync_in_progress = syncing;
            this._request_count = this._received_count = 0;
        }

        public void GetPatchCounts(out Int32 req, out Int32 rec)
        {
            req = this._request_count;
            rec = this._received_count;
        }
    }
}
