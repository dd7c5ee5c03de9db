namespace WinLibrarian
{
    // sync process related data
    public class CSyncData
    {
        // handle synchronisation flag status and all sync related process and counters
        bool _sync_in_progress;
        public bool SyncInProgress { get { return _sync_in_progress; } }

        int _request_count;
        int _received_count;

        int _nBanks;

        /// <summary>
        /// Sized from Glob when the field initialises, before the constructor body runs.
        /// </summary>
        int[] _bank_maxima = new int[Glob.Get().NumBanksPerDevice];
        int _ProgMax;

        public CSyncData()//. library Id interrogation relies on sync data setup to start
        {
            _nBanks = Glob.Get().NumBanksPerDevice;
            _ProgMax = Glob.Get().NumProgsPerBank - 1;

            Reset(false);
        }

        /// <summary>
        /// For example, with 128 programs per bank, every bank must have reported program 127 and
        /// all requests must be answered.
        /// </summary>
        public bool MaxedOut() { // signals we got a maximum program number back for each bank
            for (int i = 0; i < _nBanks; i++)
                if (_bank_maxima[i] < _ProgMax)
                    return false;

            // as well as max prog for all banks, make sure we got them all
            return _request_count == _received_count;

        }
        /// <summary>
        /// bank must be between 0 and NumBanksPerDevice-1. The last value written wins, even if it
        /// is lower.
        /// </summary>
        public void UpdateMaxima(int bank, int prog)
        {
            _bank_maxima[bank] = prog;
        }

        public void AnotherPatchRequested()
        {
            ++_request_count;
        }
        public void AnotherPatchReceived()
        {
            ++_received_count;
        }
        // reset the sync process status data
        public void Reset(bool syncing)
        {
            // -1 ensures no bank counts as maxed until a reply arrives.
            for (int i = 0; i < _nBanks; i++)
                _bank_maxima[i] = -1;
            _sync_in_progress = syncing;
            _request_count = _received_count = 0;
        }
        public void GetPatchCounts(out int req, out int rec)
        {
            req = _request_count;
            rec = _received_count;
        }
    }
}
