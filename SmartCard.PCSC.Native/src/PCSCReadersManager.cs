/*
 * Keeps one PC/SC context, plus one PCSCCard for each reader found when that context was
 * established, keyed by reader name. EstablishContext first tears down any earlier context and its
 * cards, then creates a new context and lists the readers. ReleaseContext disposes each card,
 * which stops its watcher, then cancels pending calls and disposes the context. Failing native
 * calls become PCSCReadersManagerException, and the reader set is refreshed only by calling
 * EstablishContext again.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;

namespace SmartCard.PCSC.Native
{
    public class PCSCReadersManager : IReadersManager, IEnumerable
    {
        #region Переменные класса

        private PCSCReaderManagerSafeContext _context;
        private Dictionary<string, ISCard> _cards = new Dictionary<string, ISCard>();
        #endregion

        public void EstablishContext(READERSCONTEXTSCOPE scope)
        {
            // Existing cards are disposed first, so no watcher keeps waiting on the old context.
            ReleaseContext();

            IntPtr context = IntPtr.Zero;
            TESTRESULT(Native.SCardEstablishContext((UInt32)scope, IntPtr.Zero, IntPtr.Zero, out context));
            _context = new PCSCReaderManagerSafeContext(context, true);
            EnumerateReaders();
        }

        public void ReleaseContext()
        {
            foreach (KeyValuePair<string, ISCard> card in _cards)
                card.Value.Dispose();
            _cards.Clear();
            if (_context != null && !_context.IsClosed)
            {
                // The cancel wakes any call still blocked on this context before the context is
                // released.
                Native.SCardCancel(_context);
                _context.Dispose();
            }
        }

        /// <summary>
        /// Counts the readers found at the last enumeration.
        /// </summary>
        public int ReadersCount
        {
            get { return _cards.Count; }
        }

        public ISCard this[string readerName]
        {
            get 
            {
                ISCard card;
                // An unknown reader name throws PCSCReadersManagerException rather than returning
                // null.
                if (!_cards.TryGetValue(readerName, out card))
                    throw new PCSCReadersManagerException("Устройство чтения смарт-карт " + readerName + " не найдено");
                return card;
            }
        }

        #region Обработка ошибок

        private void TESTRESULT(int result)
        {
            if (result != PCSC_ERRORS.SCARD_S_SUCCESS)
            {
                Win32Exception ex = new Win32Exception(result);
                throw new PCSCReadersManagerException(
                    String.Format("0x{0:X8}: {1}", result, ex.Message), ex
                );
            }
        }
        #endregion

        #region Доступ к ридерам

        private void EnumerateReaders()
        {
            uint readersSize = 0;
            // A null buffer only asks for the needed length in characters.
            int result = Native.SCardListReaders(_context, null, null, ref readersSize);
            // No reader attached leaves the set empty.
            if (result == PCSC_ERRORS.SCARD_E_NO_READERS_AVAILABLE)
                return;
            TESTRESULT(result);

            char[] readers = new char[readersSize];

            TESTRESULT(Native.SCardListReaders(_context, null, readers, ref readersSize));
            // The list ends with two NUL characters, and dropping them leaves names separated by
            // single NULs. For example, A, NUL, B, NUL, NUL becomes A, NUL, B, which splits into A
            // and B.
            string readersOutput = new String(readers, 0, readers.Length - 2);
            char[] separators = new char[] { '\0' };
            foreach (string readerName in readersOutput.Split(separators))
            {
                // Each new card starts its own watcher here, and Add throws if a name repeats.
                _cards.Add(readerName, new PCSCCard(_context, readerName));
            }
        }

        #endregion

        #region Реализация интерфейса IEnumerable
        public IEnumerator GetEnumerator()
        {
            // Yields the card objects, not the reader names.
            return _cards.Values.GetEnumerator();
        }
        #endregion
    }
}
