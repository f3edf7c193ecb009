using System;
using SmartCard.PCSC;

namespace SmartCard.ISO7816
{
    // ############################################################################
    // Работа с смарт-картой, в соответствии со стандартом ISO 7816
    // ############################################################################  
    public class ISO7816Card
    {
        // --------------------------------------
        // Установленный ранее контекст смарт-карты (не владеет)
        // --------------------------------------
        protected ISCard        _card;                 // Не владеет!

        public ISO7816Card()
        {
        }

        public ISO7816Card(ISCard card)
        {
            // The card context is stored as given and never disposed here; a null card only fails
            // when a command is sent.
            _card = card;
        }

        // -----------------------------------------
        // * NOTE * Контекст смарт-карты - как владеющий свойтсов, так и нет.
        // -----------------------------------------
        public ISCard SCard
        {
            get
            {
                return _card;
            }

            set
            {
                _card = value;
            }
        }


        /// <summary>
        /// Example: 0x1234 gives 0x34 here and 0x12 from HIBYTE, the P1/P2 order used for offsets.
        /// </summary>
        private byte LOBYTE(UInt16 Value)
        {
            return (byte)(Value & 0xFF);
        }

        private byte HIBYTE(UInt16 Value)
        {
            return ((byte)((Value & 0xFF00) >> 8));
        }

        // В этом методе происходит основная работа обновления/записи блока данных в ЭФ
        private void UpDateOrWriteBinaryFile(ushort offset, byte[] buffer, byte blockSize, byte action)              // блоками по blockSize байтов
        {
            // NOTE offset должен быть кратным blockSize - это ОБЯЗАТЕЛЬНО

            byte[] block = new byte[blockSize];

            // The null check comes after the block array is allocated, so a blockSize of 0 is not
            // caught here; with blockSize 0 the loop never advances.
            if(buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
         
            // The loop sends every full block except the last one; the remainder, from 1 to
            // blockSize bytes, always goes out in the final command below. Example: 10 bytes with
            // blockSize 4 send 4 and 4 in the loop, then the last 2.
            uint i = blockSize;

            // -----------------------------------------------------
            // Запись данных блоками по 'blockSize'
            // -----------------------------------------------------
            for(; i < (uint)buffer.Length; i += blockSize)
            {
                // Очистка "блочного" массива для каждого цикла
                Array.Clear(block, 0, block.Length);
                // Source index i - blockSize is the start of the block being sent, because i
                // starts one block ahead; the loop condition keeps the whole block inside buffer.
                Array.Copy(buffer, (long)(i-blockSize), block, 0, blockSize);  

                // Запись блока данных (по 'blockSize' байтов за команду)
                TESTANS(_card.RunCommand(0x00,
                                     action,                    // операция 'UPDATE_BINARY/WRITE_BINARY'
                                     HIBYTE(offset), LOBYTE(offset),
                                     blockSize,
                                     -1,
                                     block
                                     ));
            
                // Корректировка смещения
                offset += blockSize;
            }

            // Выделение памяти под последний блок
            byte[] last = new byte[(int)(buffer.Length - (i-blockSize))];

            // If buffer is shorter than or equal to one block, the loop never runs and this copies
            // the whole buffer as the single command. An empty buffer still sends one command with
            // Lc 0.
            Array.Copy(buffer, (long)(i-blockSize), last, 0, last.Length);

            // Запись последнего блока (длина - 'buffer.Length - (i-blockSize)')
            TESTANS(_card.RunCommand(0x00,
                                    action,                    // операция 'UPDATE_BINARY/WRITE_BINARY'
                                    HIBYTE(offset), LOBYTE(offset),                     // смещение ОТНОСИТЕЛЬНО ТЕКУЩЕГО ЭФ
                                    (byte)last.Length,                                     // кол-во действительных данных
                                    -1,
                                    last
                                    ));
    }

        // ----------------------------------
        // Запись блока данных в открытый ЭФ
        // NOTE если запись идет в ЭФ с фиксированной длиной записей, то offset становится кратным ширине записей!
        // ----------------------------------
        public void WriteBinaryFile(UInt16 offset,          // смещение ОТНОСИТЕЛЬНО ТЕКУЩЕГО ЭФ
                                    byte[] buffer,          // записываемые данные
                                    byte blockSize          // размер блока данных для обновления
                                    )
        {
            // 0xD0 is the instruction byte passed through to the shared block loop; offset is
            // advanced by blockSize per command, so it must fit in 16 bits for the whole buffer or
            // the offset wraps.
            UpDateOrWriteBinaryFile(offset, buffer, blockSize, 0xD0);
        }
        // ----------------------------
        // Обновление открытого ЭФ
        // NOTE см. примечание к функции 'WriteBinaryFile'
        // ----------------------------
        public void UpDateBinaryFile(UInt16 offset,          // смещение ОТНОСИТЕЛЬНО ТЕКУЩЕГО ЭФ
                                    byte[] buffer,          // обновляемые данные
                                    byte blockSize          // размер блока данных для обновления
                                    )
        {
            // Same block loop as WriteBinaryFile, differing only in the instruction byte 0xD6.
            UpDateOrWriteBinaryFile(offset, buffer, blockSize, 0xD6);
        }

        // -------------------------------------
        // Восстановление состояния указанного защищенного SE (или ВСЕХ SE (при 0х00))
        // -------------------------------------
        public void RestoreSE( byte number              // Номер SE
                            )
        {
            // P1 0xF3 with the SE number as P2; per the comment above, 0x00 means all SEs.
            TESTANS(_card.RunCommand(0x00,
                                     0x22,              // команда
                                     0xF3, number,
                                     0x00,
                                     -1
                                     )); 
        }
        // ------------------------------------------------
        // Активизация файла ОТНОСИТЕЛЬНО ТЕКУЩЕГО КАТАЛОГА
        // ------------------------------------------------
        public void ActivateFile(byte [] fileId             // Идентификатор файла
                                )
        {
            // Lc is fixed at 2, so fileId is expected to be a two-byte identifier; a longer array
            // would not match Lc.
            TESTANS(_card.RunCommand(0x00,
                                         0x44,              // команда
                                         0x00, 0x04,        // ТЕКУЩИЙ
						                 0x02,
                                         -1,
                                         fileId
                                         ));
        }


        // ---------------------------------------------
        // Активизация текущего файла
        // ---------------------------------------------
        public void ActivateFile(
                                )
        {
            TESTANS(_card.RunCommand(0x00,
                                         0x44,              // команда
                                         0x00, 0x00,        // ТЕКУЩИЙ
						                 0x00,
                                         -1,
                                         null
                                         ));
        }

        // ------------------------
        // Установка максимальной длины ЭФ
        // ------------------------
        public void SetFileLength(  UInt16 FileLength       // Максимальная длина записей ЭФ
                                )  
        {
            // CLA 0x80 marks a proprietary class, unlike the 0x00 used everywhere else here; the
            // length is split big-endian into P1 and P2.
            TESTANS(_card.RunCommand(0x80,
                                         0x44,              // команда
                                         HIBYTE(FileLength),
                                         LOBYTE(FileLength), 
						                 0x00,
                                         -1,
                                         null               
                                    ));
        }

        // ---------------------------
        // Получение блока данных 
        // ---------------------------
        public byte[] GetResponse(byte length                   // Кол-во байт ожидаемых данных
                               )
        {
            return TESTANS(_card.RunCommand(0x00,
                                         0xC0,              // команда
                                         0x00, 0x00,
						                 0x00,
                                         length,
                                         null
                                         )).Data;
        }
//--------------------------------------------------------------------------------
// Выбор ЭФ/каталога в случае, если ранее был сделан запрос ACTIVATE_FILE для другого ЭФ
// 'id' - идентификатор файла
// 'type' - тип файла (ЭФ или каталог)
// 'fci' - необходимый результат выбора команды
//--------------------------------------------------------------------------------


        public void SelectFile(
                                byte[] id                                  // Идентификатор выбираемого файла/каталога
                                )
        {
            // P1 0x00 and P2 0x00 select by file identifier without asking for FCI data.
            SelectFile(
                                0x00,                                      //  выбор файла по 'file identifier'
                                0x00,                                      // выбор ЭФ или каталога
                                id                                         // идентификатор
                                );
        }

        public void SelectFile(
                                byte type,                                 // тип файла (ЭФ или каталог)
                                byte fci,                                  // необходимость возвращения данных
                                byte[] id                                  // Идентификатор выбираемого файла/каталога
                                )
        {
            // Le is -1, so no response data is requested and the answer data is discarded.
            TESTANS(_card.RunCommand(0x00,
                                         (byte)ISO7816Parser.INS.SELECT_FILE, // команда
                                         type,              // выбор файла по 'file identifier'
						                 fci,        // выбор ЭФ или каталога
                                         (byte)(id.Length),  // Lc - длина данных команды
                                         -1,                // Le - ожидаемая длина ответных данных
                                         id               // данные команды
                                         ));
        }
        // ---------------------------- 
        // Получение случайного числа
        // ----------------------------
        public byte[] GetChallenge(byte length                              // Длина возвращаемых данных
                                )
        {
            return TESTANS(_card.RunCommand(0x00,
                                         0x84,              // команда
                                         0x00, 0x00,
						                 0x00,              // Lc
                                         length,            // Le
                                         null
                                         )).Data;
        }
        // --------------------------------
        // Предъявление пароля смарт-карте
        // ---------------------------------                            
        public void Verify(byte[] pin                           // Пароль
                           )
        {

            // ------------------------------------------------------
            // Верификация
            // ------------------------------------------------------
            TESTANS(_card.RunCommand(0x00,
                                         (byte)ISO7816Parser.INS.VERIFY, // команда
                                         0x00, 0x00,
						                 (byte)pin.Length,  // длина данных пина
                                         -1,                // Le
                                         pin                // данные команды
                                         ));
            

        }


        // -------------------------------------------------
        // Внешняя аутентификация СМАРТ-КАРТЫ терминалом
        // -------------------------------------------------
        public void ExternalAuthenticate(
                                    byte p1, byte p2,       // номер ключа
                                    byte[] cryptogram       // криптограмма для аутентификации
                                    )
        {
            TESTANS(_card.RunCommand(0x00,
                                         0x82,                          // команда
                                         p1, p2,                        // номер ключа
                                         (byte)(cryptogram.Length),     // длина данных криптограммы
                                         -1,                            
                                         cryptogram                     // данные
                                        ));


        }
        //---------------------------------------------
        // Взаимная аутентификация карты и терминала
        //---------------------------------------------
        public byte[] MutualAuthenticate(
                                        byte p1, byte p2,           // номер ключа
                                        byte[] cryptogram,          // криптограмма для аутентификации
                                        byte length                 // нижиданемя длина ответной криптограммы
                                        )
        {
            // Same instruction 0x82 as ExternalAuthenticate, but with Le set to length so the
            // card's reply cryptogram is returned.
            return TESTANS(_card.RunCommand(0x00,
                                         0x82,                          // команда
                                         p1, p2,                        // номер ключа
                                         (byte)(cryptogram.Length),     // длина данных криптограммы
                                         length,                            
                                         cryptogram                     // данные
                                        )).Data;

        }

        // ------------------------------------------------
        // Добавление записи в текущий ЭФ
        // ------------------------------------------------

        public void AppendRecord(
                                byte shortId,                   // короткий идентификтаор файла
                                byte[] data                     // данные записи
                                )
        {
            // A short file identifier has 5 bits, so 0 to 31; it is shifted into bits 8..4 of P2,
            // e.g. 5 becomes 0x28.
            if(shortId > 31)
            {
                throw new ArgumentException("shortId");
            }

            TESTANS(_card.RunCommand(0x00,
                                         0xe2,                          // команда
                                         0x00,
                                         (byte)(shortId << 3),           // 'P2'
                                         (byte)(data.Length),          // длина данных
                                         -1,
                                         data
                                        ));


        }

        public void AppendRecord(
                                byte[] data                     // данные записи
                                )
        {
            // Short identifier 0 in P2 addresses the currently selected EF.
            AppendRecord(0, data);
        }

        // ----------------------------
        // Запись двоичных данных в текущий ЭФ
        // ----------------------------

        public void WriteBinary(
                            byte msbOrId,                   // старшие 8 бит смещения или короткий идентификатор ЭФ
                            byte lsb,                       // оставшиеся 8 бит смещения (при 'msbOrId' - коротком идентификаторе файла
                            byte[] data                     // данные записи
                            )
        {
            // Lc is a single byte, so more than 255 bytes cannot be sent in one command; longer
            // data must go through WriteBinaryFile.
            if(data.Length > 255)
            {
                throw new ArgumentException("data");
            }

            TESTANS(_card.RunCommand(0x00,
                                         0xd0,  // команда
                                         msbOrId,
                                         lsb,
                                         (byte)(data.Length),   // длина данных
                                         -1,
                                         data
                                        ));                


        }
                // ----------------------------
        // Обновление двоичных данных в текущем EF
        // ----------------------------

        public void UpdateBinary(
                            byte msbOrId,                   // старшие 8 бит смещения или короткий идентификатор ЭФ
                            byte lsb,                       // оставшиеся 8 бит смещения (при 'msbOrId' - коротком идентификаторе файла
                            byte[] data                     // данные записи
                            )
        {
            if(data.Length > 255)
            {
                throw new ArgumentException("data");
            }

            TESTANS(_card.RunCommand(0x00,
                                         0xd6,  // команда
                                         msbOrId,
                                         lsb,
                                         (byte)(data.Length),
                                         -1,
                                         data
                                        ));
        }

        // --------------------------------
        // Обновление записи в текущем EF
        // --------------------------------

        public void UpdateRecord(byte p1, byte p2,
                                    byte[] data
                                    )
        {
            // Same single-byte Lc limit as WriteBinary.
            if(data.Length > 255)
            {
                throw new ArgumentException("data");
            }

            TESTANS(_card.RunCommand(0x00,
                                        0xdc,
                                        p1,
                                        p2,
                                        (byte)(data.Length),
                                        -1,
                                        data));

        }
                // ----------------------------
                // Чтение двоичных данных из текущего ЭФ
        // ----------------------------

        public byte[] ReadBinary(UInt16 startOffset,
                                    byte length
                                    )
        {
            
            // Le 0 is passed through unchanged when length is 0; what that requests depends on
            // RunCommand.
            return TESTANS(_card.RunCommand(0x00,
                                         (byte)ISO7816Parser.INS.READ_BINARY,  // команда
                                         (byte)((startOffset & 0xFF00) >> 8),
                                         (byte)((startOffset & 0xFF)),
                                         0x00,
                                         length,
                                         null
                                        )).Data;
        }

        // Чтение блока записей из текущего ЭФ (с фиксированной длиной записей)
        public byte[] ReadBinary(UInt16 startOffset, UInt16 length, byte blockSize)
        {
            ushort i = startOffset;
            byte[] res = new byte[length];
            byte[] tmp;

            // Full blocks are read while another full block would still stay below length; the
            // remainder, up to blockSize bytes, is read after the loop. Example: length 10,
            // blockSize 4 reads 4, 4, then 2.
            for(; i - startOffset + blockSize < length; i += blockSize)
            {
                tmp = ReadBinary(i, blockSize);

                // Any short block stops the read, because later copies assume each block filled
                // exactly blockSize bytes.
                if(tmp.Length != blockSize)
                {
                    throw new ISO7816CardException("Ошибочная длина блока данных");
                }

                Array.Copy(tmp, 0, res, i- startOffset, blockSize);
            }

            // The remainder fits in a byte because it never exceeds blockSize. With length 0 the
            // loop does not run and nothing is read.
            byte lastBlockSize = (byte)(length - (i- startOffset));

            // Чтение последнего блока данных, если его длина отлична от 'blockSize'
            if(lastBlockSize > 0)
            {
                tmp = ReadBinary(i, lastBlockSize);
                // The last block's returned length is not checked, so a short reply leaves zeros
                // at the end of res and a long one throws from Array.Copy.
                Array.Copy(tmp, 0, res, i- startOffset, lastBlockSize);
            }

            return res;
        }

        // ---------------------------
        // Отправка данных в смарт-карту
        // ---------------------------

        public void PutData(byte tag, byte type,              // тег и тип данных
                                    byte[] data                 // данные
                                    )
        {
            // Tag and type become P1 and P2 as given; data length is cast to a byte with no range
            // check, so more than 255 bytes wraps Lc.
            TESTANS(_card.RunCommand(0x00,
                                        0xda,                   // команда
                                        tag,                    // старшие разряды TLV
                                        type,                   // младшие разряды TLV
                                        (byte)(data.Length),
                                        -1,
                                        data));
        }

        // ---------------------------
        // Получение данных из смарт-карты
        // ---------------------------
        public byte[] GetData(byte tag, byte type,              // тег и тип данных
                                    byte length                 // ожидаемая длина данных
                                    )
        {
            return TESTANS(_card.RunCommand(0x00,
                                        0xca,                   // команда
                                        tag,                    // старшие разряды TLV
                                        type,                   // младшие разряды TLV
                                        0x00,
                                        length,
                                        null)).Data;
        }
        // -------------------
        // Упрощенный анализ ответа
        // ------------------
        static public IAPDUAnswer TESTANS(IAPDUAnswer ans)
        {
            // Only 90 00 counts as success; any other status, including warnings or "more data
            // available", throws with both status bytes.
            if ((ans.SW1 != 0x90) || (ans.SW2 != 0x00))
            {
                throw new ISO7816CardException(ans.SW1, ans.SW2);
            }

            // Returning the same answer lets callers chain .Data directly on the checked result.
            return ans;
        }        


    }    
}
