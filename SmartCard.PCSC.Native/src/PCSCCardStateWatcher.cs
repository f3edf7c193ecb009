/*
 * Runs one background thread per card, which blocks in GetState until the reader's state changes
 * and then raises SCardReaderStateChanged with the card as sender. Stop sets the stop event and
 * cancels the card's context so the blocked wait returns. The loop then reports Empty once and
 * exits.
 */
using System;
using System.Threading;

namespace SmartCard.PCSC.Native
{
    internal class PCSCCardStateWatcher
    {
        PCSCCard _card;
        AutoResetEvent _stopEvent = new AutoResetEvent(false);
        Thread _watcherThread;
        public event SCardReaderStateChangedDelegate SCardReaderStateChanged;


        public PCSCCardStateWatcher(PCSCCard card)
        {
            _card = card;
        }

        public void Start()
        {
            // A second Start is ignored once a thread object exists.
            if (_watcherThread != null) return;
            _stopEvent.Reset();
            _watcherThread = new Thread(() => { WatcherThreadContext(); });
            _watcherThread.Name = "Watcher on " + _card.ReaderName;
            // Marked as background, so a running watcher does not keep the process alive.
            _watcherThread.IsBackground = true;
            _watcherThread.Start();
        }

        public void WatcherThreadContext()
        {
            while (true)
            {
                // Checks the stop signal without blocking. The auto-reset event clears itself once
                // it has been seen.
                if (_stopEvent.WaitOne(0, false)) return;
                SCARDREADERSTATE state = default(SCARDREADERSTATE);
                try
                {
                    state = (SCARDREADERSTATE)_card.GetState(true);
                }
                catch
                {
                    // Any failure, including the cancel from Stop, reports Empty once and then
                    // ends the thread; an exception from a handler is swallowed here too.
                    try
                    {
                        OnSCardReaderStateChanged(SCARDREADERSTATE.STATE_EMPTY);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                }
                try
                {
                    OnSCardReaderStateChanged(state);
                }
                catch (Exception)
                {
                }
            }
        }

        public void Stop()
        {
            if (_watcherThread == null) return;
            _stopEvent.Set();
            // Without this cancel, the thread would stay blocked in an infinite wait and never see
            // the stop event.
            Native.SCardCancel(_card.Context);
        }
        
        protected virtual void OnSCardReaderStateChanged(SCARDREADERSTATE state)
        {
            if (SCardReaderStateChanged != null)
                SCardReaderStateChanged(_card, new SCardReaderStateChangedArg(state));
        }

        public ISCard ISCard
        {
            get { return _card; }
        }
    }
}
