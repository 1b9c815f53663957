using System;
using TelemetryNet;

namespace BgApiDriver
{
    /// <summary>
    /// One row of the target's memory: a program row of rowSize instructions, an EEPROM row of 16
    /// words or one configuration word. m_Data holds the hex file's words by address (0xFFFF where
    /// the file has none); the row buffer holds the bytes as they go over the wire.
    /// </summary>
    internal class mem_cMemRow : common
    {
        private const int EEPROM_ROW_WORDS = 16;

        public UInt16[] m_Data;

        private readonly eType m_eType;
        private readonly eFamily m_eFamily;
        private readonly int m_RowNumber;
        private readonly uint m_RowAddress;
        private readonly int m_RowSize;
        private readonly byte[] m_Buffer;
        private bool m_bEmpty = true;

        public mem_cMemRow(SmartLoadBgApi bgApi, UInt64 address, eType type, uint startAddress, int rowNumber, eFamily family, uint rowSize)
            : base(bgApi, address)
        {
            m_eType = type;
            m_eFamily = family;
            m_RowNumber = rowNumber;
            switch (type)
            {
                case eType.Program:
                    m_RowSize = (int)rowSize;
                    m_RowAddress = startAddress + (uint)rowNumber * rowSize * 2;
                    m_Buffer = new byte[m_RowSize * 3];
                    break;
                case eType.EEProm:
                    m_RowSize = EEPROM_ROW_WORDS;
                    m_RowAddress = startAddress + (uint)rowNumber * EEPROM_ROW_WORDS * 2;
                    m_Buffer = new byte[m_RowSize * 2];
                    break;
                default:
                    m_RowSize = 1;
                    m_RowAddress = startAddress + (uint)rowNumber * 2;
                    m_Buffer = new byte[3];
                    break;
            }
            // Two address units per instruction or word.
            m_Data = new UInt16[m_RowSize * 2];
            for (int i = 0; i < m_Data.Length; i++)
            {
                m_Data[i] = 0xFFFF;
            }
            for (int i = 0; i < m_Buffer.Length; i++)
            {
                m_Buffer[i] = 0xFF;
            }
        }

        public uint GetRowAddress()
        {
            return m_RowAddress;
        }

        public bool GetRowEmpty()
        {
            return m_bEmpty;
        }

        public int GetRowSize()
        {
            return m_RowSize;
        }

        public eType GetRowType()
        {
            return m_eType;
        }

        public int GetRowNumber()
        {
            return m_RowNumber;
        }

        public void SetRowByte(int index, byte value)
        {
            m_Buffer[index] = value;
        }

        public byte GetRowByte(int index)
        {
            return m_Buffer[index];
        }

        /// <summary>
        /// Takes the word at hexText[offset] (four hex characters) when the address is in this
        /// row.
        /// </summary>
        public bool InsertData(uint address, byte[] hexText, int offset)
        {
            if (address < m_RowAddress || address >= m_RowAddress + m_Data.Length)
            {
                return false;
            }
            m_Data[address - m_RowAddress] = Hex4ToUInt16(hexText, offset);
            m_bEmpty = false;
            return true;
        }

        /// <summary>
        /// Turns the words into the wire bytes: an instruction's file text "LL MM HH 00" gives LOW,
        /// MID, HIGH. Empty rows keep their buffer.
        /// </summary>
        public void FormatData()
        {
            if (m_bEmpty)
            {
                return;
            }
            int words = m_eType == eType.EEProm ? m_RowSize : m_Buffer.Length / 3;
            for (int k = 0; k < words; k++)
            {
                if (m_eType == eType.EEProm)
                {
                    m_Buffer[2 * k] = (byte)(m_Data[2 * k] >> 8);
                    m_Buffer[2 * k + 1] = (byte)m_Data[2 * k];
                }
                else
                {
                    m_Buffer[3 * k] = (byte)(m_Data[2 * k] >> 8);
                    m_Buffer[3 * k + 1] = (byte)m_Data[2 * k];
                    m_Buffer[3 * k + 2] = (byte)(m_Data[2 * k + 1] >> 8);
                }
            }
        }

        /// <summary>
        /// Writes the row to the target and checks its ACK; throws on a failed write or a missing
        /// ACK, since the caller retries. Empty program and EEPROM rows are not sent; the
        /// configuration words are not sent on PIC24F, whose configuration lives in flash.
        /// </summary>
        public void SendData()
        {
            byte[] command;
            switch (m_eType)
            {
                case eType.Program:
                case eType.EEProm:
                    if (m_bEmpty)
                    {
                        return;
                    }
                    command = new byte[4 + m_Buffer.Length];
                    command[0] = (byte)(m_eType == eType.Program ? 0x03 : 0x05);
                    command[1] = (byte)m_RowAddress;
                    command[2] = (byte)(m_RowAddress >> 8);
                    command[3] = (byte)(m_RowAddress >> 16);
                    m_Buffer.CopyTo(command, 4);
                    break;
                default:
                    if (m_eFamily == eFamily.PIC24F)
                    {
                        return;
                    }
                    // Row 0 opens the configuration write; each word is a skip flag and two bytes.
                    command = m_RowNumber == 0
                        ? new byte[] { 0x07, (byte)(m_bEmpty ? 1 : 0), m_Buffer[0], m_Buffer[1] }
                        : new byte[] { (byte)(m_bEmpty ? 1 : 0), m_Buffer[0], m_Buffer[1] };
                    break;
            }

            byte[] ack = new byte[1];
            if (!ComWrite(command, 0, command.Length))
            {
                throw new Exception("Failed to send row " + m_RowNumber + " at 0x" + Convert.ToString(m_RowAddress, 16));
            }
            if (!ComRead(ack, 0, 1) || ack[0] != 0x01)
            {
                throw new Exception("No acknowledgement for row " + m_RowNumber + " at 0x" + Convert.ToString(m_RowAddress, 16));
            }
        }

        /// <summary>
        /// Reads a program row back into the buffer as the target sends it (HIGH, MID, LOW per
        /// instruction). Rows that hold no data were not written and are not read.
        /// </summary>
        public bool ReadData()
        {
            if (m_eType != eType.Program || m_bEmpty)
            {
                return true;
            }
            byte[] command = { 0x02, (byte)m_RowAddress, (byte)(m_RowAddress >> 8), (byte)(m_RowAddress >> 16) };
            return ComWrite(command, 0, command.Length) && ComRead(m_Buffer, 0, (uint)m_Buffer.Length);
        }
    }
}
