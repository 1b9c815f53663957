/*
 * Drives a bootloader session over the BgApi link to rewrite a target's memory from a hex file.
 * The constructor loads the known devices from devices.txt. doProgram then connects, ReadDevice
 * identifies the target against that list, and ProgramHexFile reads the firmware version, parses
 * the hex file into two parallel row buffers, writes rows, reads program rows back to verify, and
 * sends finish and reset commands. Two fields set during programming, m_ConfigBitEnable and
 * m_FirmwareVersion, steer which words the clash checks reject and which rows SkipRowPM skips.
 * Callers follow progress and outcome through the AnnounceProgress and AnnounceResult delegates,
 * and doProgram turns any exception thrown while programming into a false result.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using TelemetryNet;

namespace BgApiDriver
{
    public class BleBootloader : common
    {
        // Types
        public delegate void AnnounceResultEventHandler(object sender, bool result, String message);
        public delegate void OnAnnounceProgressEventHandler(object sender, int perc, String message);
        // Members
        Boolean m_ConfigBitEnable;
        /// <summary>
        /// Major version byte from the last successful GetVersion. It stays 0 if that exchange
        /// never succeeds, which selects the firmware-below-3 paths and the 0x08 reset command.
        /// </summary>
        int m_FirmwareVersion;
        /// <summary>
        /// Filled in file order by loadDeviceFile. Lookups take the first match, so a repeated
        /// ID/process pair resolves to its earliest line.
        /// </summary>
        List<device> devices;
        /// <summary>
        /// Set only by ReadDevice. ProgramHexFile and SkipRowPM dereference it, so a successful
        /// ReadDevice must come first.
        /// </summary>
        device CurrentDevice;
        /// <summary>
        /// Public delegate fields: a plain assignment replaces any earlier handler, while += chains
        /// them.
        /// </summary>
        public AnnounceResultEventHandler AnnounceResult;
        public OnAnnounceProgressEventHandler AnnounceProgress;

        // Functions
        public BleBootloader(SmartLoadBgApi bgApi, UInt64 address) : base(bgApi, address)
        {
            // Attempt to load device file
            devices = new List<device>();

            CurrentDevice = null;

            // Starts enabled, but ProgramHexFile overwrites it from its argument before any check
            // reads it.
            m_ConfigBitEnable = true;
            m_FirmwareVersion = 0;

            // Runs during construction, so a missing devices.txt or a non-hex numeric field makes
            // the constructor throw.
            loadDeviceFile();
        }

        void OnAnnounceResult(bool result, String message)
        {
            if (AnnounceResult != null)
                AnnounceResult(this, result, message);
        }

        void OnAnnounceProgress(int perc, String message)
        {
            if (AnnounceProgress != null)
                AnnounceProgress(this, perc, message);
        }

        void EnableConfigBitProgramming()
        {
            m_ConfigBitEnable = true;
        }

        void DisableConfigBitProgramming()
        {
            m_ConfigBitEnable = false;
        }

        device findDeviceById(UInt32 a_Id)
        {
            // Matches on Id alone, ignoring ProcessID, and yields null when no device matches.
            return devices.FirstOrDefault(d => d.Id == a_Id);
        }

        /// <summary>
        /// read the device ID, checks if device is in the device list, returns device object if it is.
        /// </summary>
        /// <returns></returns>
        device ReadDevice()
        {
            Byte[] pData = new Byte[BUFFER_SIZE];
            UInt16 DeviceId = 0, rev = 0, ProcessID = 0;
            pData[0] = 9;

            Debug.WriteLine("\r\nReading Target Device ID\r\n");
            // Command byte 9 is sent alone and an 8-byte reply is expected. A failed write or read
            // returns null, which doProgram turns into an "Unable to connect" exception.
            if (ComWrite(pData, 0, 1) == false)
                return null;
            
            if(ComRead(pData, 0, 8) == false)
                return null;

            Debug.WriteLine("Received data in ReadDevice\r\n");

            // Little-endian from the first two reply bytes; e.g. pData[0]=0x34, pData[1]=0x12
            // gives 0x1234.
            DeviceId = (UInt16)((pData[1] << 8 & 0xff00) | pData[0] & 0xff);

            // The process ID is the top nibble of byte 5, and rev keeps byte 5 whole as its high
            // byte. E.g. pData[5]=0x3A, pData[4]=0x05 gives ProcessID 3 and rev 0x3A05.
            ProcessID = (UInt16)((pData[5] >> 4) & 0xf);
            rev = (UInt16)((pData[5] << 8 & 0xff00) | pData[4] & 0xff);
            // Both the ID and the process ID must match a list entry.
            device dev = devices.FirstOrDefault(d => d.Id == DeviceId && d.ProcessID == ProcessID);
            if(dev != null)
            {
                CurrentDevice = dev;
                // The revision is stored on the shared list entry itself, so it persists in
                // devices for later reads.
                dev.revision = rev;
                return dev;
            } 
            else 
            { 
                Debug.WriteLine("Device ID: " + Convert.ToString(DeviceId, 16) + ", Process ID: " + Convert.ToString(ProcessID, 16) + "\r\n");
                Debug.WriteLine("Unknown PICmicro, cannot program. Check device or check baud rate.\r\n");
                // Unlike a communication failure, an unrecognised ID/process pair throws instead
                // of returning null.
                throw new Exception("Error updating device: Unknown device id/process id: " + Convert.ToString(DeviceId,16) + "/" + Convert.ToString(ProcessID,16));
            }
        }

        // checks if address is a reset vector on dsPIC33F or PIC24H 
        // programming after this address will cause device flag flash error bits
        // which will not allow device programming and cause an Oscillator Fail trap.
        Boolean CheckAddressClash(UInt32 Address, eFamily Family)
        {
            // For the six listed families this returns false for exactly address 0x400 and true
            // otherwise; any other family always passes. ProgramHexFile calls it once per data
            // record, with the record's first word address.
            switch (Family)
            {
                case eFamily.PIC24H:
                case eFamily.dsPIC33F:
                case eFamily.PIC24E:
                case eFamily.dsPIC33E:
                case eFamily.PIC24FK:
                case eFamily.PIC24F:
                    if (Address == 0x400)
                        return false;
                    else
                        return true;
            }

            return true;
        }

        /// <summary>
        /// CheckAddressClash2 makes sure that the data being programmed 
        /// does not start at the beginning of the device memory map
        /// </summary>
        Boolean CheckAddressClash2(UInt32 Address, Byte[] pData, int offset, eFamily family)
        {
            switch (family)
            {
                case eFamily.PIC24H:
                case eFamily.PIC24F:
                case eFamily.PIC24E:
                case eFamily.dsPIC33E:
                case eFamily.PIC24FK:
                case eFamily.dsPIC33F:
                    // Rejects a word at an address from 0x200 up to, but not including,
                    // PROGRAM_START unless its four hex characters parse to 0xffff. Text FFFF
                    // therefore passes wherever it lies.
                    if ((Address >= 0x200) && (Address < PROGRAM_START) && (common.Hex4ToUInt16(pData, offset) != 0xffff))
                        return false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// CheckAddressClash3 makes sure that the data being programmed 
        /// does not start at the start of the Config Bits memory map
        /// </summary>
        Boolean CheckAddressClash3(UInt32 Address, Byte[] pData, int offset, eFamily Family, UInt32 ConfigPage, UInt32 ConfigWord)
        {
            switch (Family)
            {
                case eFamily.PIC24F:
                case eFamily.PIC24E:
                case eFamily.dsPIC33E:
                    // With config programming enabled this always passes. Otherwise it rejects
                    // non-FFFF data from ConfigPage up to, but not including, ConfigWord.
                    if (m_ConfigBitEnable == true)
                        return true;
                    else if ((Address >= ConfigPage) && (Address < ConfigWord) && (common.Hex4ToUInt16(pData, offset) != 0xffff))
                        return false;
                    break;
            }
            return true;
        }


        Boolean SkipRowPM(mem_cMemRow thisRow, eFamily Family)
        {
            Boolean rowSkip = false;
            UInt32 rowAddress = thisRow.GetRowAddress();

            //As of V3 firmware, the first few pages will never be written, since
            //they contain the bootloader vectors and bootloader stuff
            if ((m_FirmwareVersion >= 3) && (rowAddress < PROGRAM_START))
            {
                return true;
            }

            // For the three listed families with config programming off, a non-empty row at or
            // above CurrentDevice.ConfigPage is skipped; empty rows there are still written. The
            // write and verify loops both call this, so a skipped row is never verified either.
            switch (Family)
            {
                case eFamily.PIC24F:
                case eFamily.dsPIC33E:
                case eFamily.PIC24E:
                    if (m_ConfigBitEnable == false)
                    {
                        if ((rowAddress >= CurrentDevice.ConfigPage) && thisRow.GetRowEmpty() == false)
                        {
                            Debug.WriteLine("Skipping Mem Row 0x");
                            Debug.WriteLine(Convert.ToString((int)rowAddress, 16));
                            Debug.WriteLine(", on Configuration bit page\r\n");
                            rowSkip = true;
                        }
                    }
                    break;
            }

            return rowSkip;

        }

        void GetVersion()
        {
            Byte[] pData = new Byte[BUFFER_SIZE];

            Debug.WriteLine("Reading Firmware version...\r\n");
            pData[0] = 0x11; 	 //Get version
            // 0x11 expects three reply bytes. On a write or read failure the method returns
            // silently and m_FirmwareVersion keeps its previous value.
            if (ComWrite(pData, 0, 1) == false)
                return;
            else if (ComRead(pData, 0, 3) == false)
                return;

            // Only the first reply byte is stored as the version. pData[1] is only logged, after a
            // dot, and pData[2] is not used.
            Int32 version = pData[0];
            m_FirmwareVersion = version;
            Debug.WriteLine("Firmware version: ");
            Debug.WriteLine(Convert.ToString(version, 10));
            Debug.WriteLine(".");
            Debug.WriteLine(Convert.ToString(pData[1], 10));
            if (m_ConfigBitEnable == true)
            {
                Debug.WriteLine(", Config bits programming ENABLED.");
            }
            else
                Debug.WriteLine(", Config bits programming is DISABLED (last page of program memory skipped on PIC24F).");

            Debug.WriteLine(" \r\n");

            if (m_FirmwareVersion >= 3)
            {
                Debug.WriteLine("Firmware version 3.0 or later detected.\r\n");
                Debug.WriteLine("No pages below location: " + Convert.ToString(PROGRAM_START, 16) + " will be written.\r\n");
            }
        }



        void ProgramHexFile(String path, Boolean ConfigBitsEnabled)
        {
            // Precondition: ReadDevice has already set CurrentDevice, which is dereferenced a few
            // lines below.
            OnAnnounceProgress(0, "Initialising...");

            eFamily deviceFamily;
            Byte[] pData = new Byte[BUFFER_SIZE];
            int page = 0;
            UInt32 row_num;
            // The 226 slots are 86 program rows, then 128 EEProm rows, then 12 configuration rows,
            // filled in that index order below. pageBuffer is what gets sent and read back, while
            // inputBuffer keeps the hex-derived copy used as the expected value during
            // verification.
            mem_cMemRow[] pageBuffer = new mem_cMemRow[226];
            mem_cMemRow[] inputBuffer = new mem_cMemRow[226];

            // Set before GetVersion so that its log line and every later check see the caller's
            // choice.
            m_ConfigBitEnable = ConfigBitsEnabled;

            GetVersion();
            deviceFamily = CurrentDevice.family;
            UInt32 rowSize;
            // Same row-size rule as the firmware-below-3 read-back further down, which also
            // handles dsPIC30F.
            if (CurrentDevice.family == eFamily.PIC24FK)
                rowSize = 128;
            else if (CurrentDevice.SmallRAM == true)
                rowSize = 256;
            else
                rowSize = PM33F_ROW_SIZE_LARGE;

            // initalise all mem buffer
            for (int i = 0; i < 86; i++)
            {
                pageBuffer[i] = new mem_cMemRow(bgApi, Address, eType.Program, 0x000000, i, deviceFamily, rowSize);
                inputBuffer[i] = new mem_cMemRow(bgApi, Address, eType.Program, 0x000000, i, deviceFamily, rowSize);
            }
            for (int i = 0; i < 128; i++)
            {
                pageBuffer[i + 86] = new mem_cMemRow(bgApi, Address, eType.EEProm, 0x7F0000, i, deviceFamily, rowSize);
                inputBuffer[i + 86] = new mem_cMemRow(bgApi, Address, eType.EEProm, 0x7F0000, i, deviceFamily, rowSize);
            }
            for (int i = 0; i < 12; i++)
            {
                pageBuffer[i + 86 + 128] = new mem_cMemRow(bgApi, Address, eType.Configuration, 0xf80000, i, deviceFamily, rowSize);
                inputBuffer[i + 86 + 128] = new mem_cMemRow(bgApi, Address, eType.Configuration, 0xf80000, i, deviceFamily, rowSize);
            }

            // Only the 86 program rows are prefilled with 0xff over 3 * GetRowSize() bytes, so
            // addresses the hex file never mentions are written as 0xff.
            for (page = 0; page < 86; page++)
            {
                for (int i = 0; i < (3 * pageBuffer[page].GetRowSize()); i++)
                {
                    inputBuffer[page].SetRowByte(i, 0xff);
                    pageBuffer[page].SetRowByte(i, 0xff);
                }
            }

            Debug.WriteLine("Reading HexFile...\r\n");
            OnAnnounceProgress(3, "Reading file...");

            StreamReader hexFile;

            try
            {
                hexFile = new StreamReader(path);
            }
            catch (Exception e)
            {
                OnAnnounceResult(false, "Exception while opening file: " + e.Message);
                return;
            }

            String hexline;
            Byte byteCount, recordType;
            UInt32 address;
            int lineCount = 0;
            // Holds the extended address from the latest type 04 record, already shifted left by
            // 16. It applies to every later data record until the next 04 record.
            Int32 Upper16 = 0x00000000;

            ASCIIEncoding ascii = new ASCIIEncoding();
            Byte[] byteArray;

            try
            {
                // loop through all lines in hex file
                while ((hexline = hexFile.ReadLine()) != null)
                {
                    byteArray = ascii.GetBytes(hexline);

                    // Index 1 skips the line's first character. The fields then follow as 2 hex
                    // characters of count, 4 of address and 2 of record type, leaving j at 9 where
                    // the data begins.
                    int j=1;

                    byteCount = common.Hex2Tobyte(byteArray, j);

                    j += 2;
                    address = common.Hex4ToUInt16(byteArray, j);
                    j += 4;
                    recordType = common.Hex2Tobyte(byteArray, j);
                    j += 2;
                    
                    lineCount++;

                    if (recordType == 0x00)
                    {
                        // The byte address plus Upper16 is halved to a word address; e.g. Upper16
                        // 0x10000 with address 0x0800 gives 0x10800 / 2 = 0x8400.
                        address = (UInt32)(((Int64)(address) + Upper16) / 2);

                        if (CheckAddressClash(address, deviceFamily) == false)
                        {
                            Debug.WriteLine("Program address in Hex file clashes with Bootloader location, aborting. Recompile Hex file with appropriate linker file.\r\n");
                            hexFile.Close();
                            return;
                        }

                        // now get data bytes, but don't copy to pData yet
                        for (int i = 0; i < (byteCount * 2); i += 4, address++)
                        {
                            // Each pass consumes 4 hex characters (two bytes) and advances the
                            // word address by one. A record with byteCount 16 has 32 data
                            // characters, giving 8 words at address through address+7.
                            Boolean foundrow = false;
                            // Both clash checks run before each insertion attempt. The first
                            // pageBuffer row whose InsertData accepts the word gets it, and the
                            // inputBuffer row with the same index gets an identical copy.
                            for (row_num = 0; row_num < 226; row_num++)
                            {
                                // sanity check on address requested
                                if (CheckAddressClash2(address, byteArray, j + i, deviceFamily) == false)
                                {
                                    hexFile.Close();
                                    throw new Exception("Program data in Hex file clashes with Bootloader program, aborting. Recompile Hex file with appropriate linker file.\r\n");
                                }
                                if (CheckAddressClash3(address, byteArray, j + i, deviceFamily, CurrentDevice.ConfigPage, CurrentDevice.ConfigWord) == false)
                                {
                                    Debug.WriteLine("Configuration bit programming not enabled, but data exists on last page of flash! Enable config bit programming or change hex file.\r\n");
                                    Debug.WriteLine("Program data is at location: ");
                                    Debug.WriteLine(Convert.ToString((int)address, 16));
                                    Debug.WriteLine("\r\n");
                                    hexFile.Close();
                                    throw new Exception("Configuration bit programming not enabled, but data exists on last page of flash! Enable config bit programming or change hex file.\r\n");
                                }

                                // insert this data byte to row - check that is is correct address range
                                if ((foundrow = pageBuffer[row_num].InsertData(address, byteArray, j + i)) == true)
                                {
                                    // if last row has the data, then we will input data into this row instead
                                    inputBuffer[row_num].InsertData(address, byteArray, j + i);
                                    // move onto next piece of data to save time
                                        break;
                                }
                            }

                            // The method ends here with only a debug message and raises no
                            // AnnounceResult, as do the first-address clash, unknown-record and
                            // "linked incorrectly" returns.
                            if (foundrow == false)
                            {
                                Debug.WriteLine("Bad Hex file: 0x" + Convert.ToString(address, 16) + " address out of range\r\n");
                                hexFile.Close();
                                return;
                            }
                        }
                    }
                    else if (recordType == 0x01)
                    {
                        // A type 01 record does not stop the loop; any later lines are still read.
                        continue;
                    }
                    else if (recordType == 0x04)
                    {
                        UInt16 num = common.Hex4ToUInt16(byteArray, j);
                        j += 4;
                        // E.g. data 0001 sets Upper16 to 0x10000.
                        Upper16 = num << 16;
                    }
                    else
                    {
                        Debug.WriteLine("Unknown hex record type: " + Convert.ToString(recordType, 10) + "\r\n");
                        hexFile.Close();
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // This also catches the bootloader and config page clashes thrown above and any
                // parse error from a malformed line.
                OnAnnounceResult(false, "Exception while reading Hex: " + e.Message + "\r\n");
                hexFile.Close();
                return;
            }

            Debug.WriteLine("HexFile successfully read.\r\n");
            hexFile.Close();

            // check if application is builded correctly for firmware version 2.0 or earlier
            mem_cMemRow mRow;
            if (m_FirmwareVersion < 3)
            {
                mRow = pageBuffer[0];

                // if there is no goto, or there is a goto to 0x000000..
                if ((mRow.m_Data[4] == 0x0000020C) && (mRow.m_Data[5] == 0x00000000))
                {
                    Debug.WriteLine("Application hex file is linked incorrectly for Bootloader firmware V2.0 and earlier. Either update the bootloader firmware, or relink application using .gld files from 'lkr_v2' folder. Aborting!\r\n");
                    return;
                }
            }

            // For firmware below 3, the target's current first row is read back so its opening
            // words can be written back unchanged.
            if (m_FirmwareVersion < 3)
            {
                Byte[] HexBuffer = new Byte[32];
                int row_size;
                if (deviceFamily == eFamily.dsPIC30F)
                    row_size = 32;
                else
                {
                    if (CurrentDevice.family == eFamily.PIC24FK)
                        row_size = 128;
                    else if (CurrentDevice.SmallRAM == true)
                        row_size = 256;
                    else
                        row_size = (int)PM33F_ROW_SIZE_LARGE;
                }

                // Write pointer to 0000
                pData[0] = 0x02;
                pData[1] = 0x00; pData[2] = 0x00; pData[3] = 0x00;
                if (ComWrite(pData, 0, 4) == false)
                    throw new Exception("Failed write to COM port!");

                Debug.WriteLine("\r\nReading Target\r\n");
                // Reads row_size * 3 bytes, e.g. 256 * 3 = 768 for a SmallRAM device.
                if (ComRead(pData, 0, (UInt32)(row_size * 3)) == false)
                    throw new Exception("Failed Read from COM port!");

                // The first six bytes read back become 16 ASCII hex characters: bytes 2, 1, 0 then
                // 00, and bytes 5, 4, 3 then 00. This is the same text form the parse loop feeds
                // to InsertData.
                UInt16 j = 0;

                // Generate ASCII Hex format 24Bit PM address
                common.ToAsciiHex(pData[2], HexBuffer, j);
                j += 2;
                common.ToAsciiHex(pData[1], HexBuffer, j);
                j += 2;
                common.ToAsciiHex(pData[0], HexBuffer, j);
                j += 2;
                common.ToAsciiHex(0x00, HexBuffer, j);
                j += 2;
                common.ToAsciiHex(pData[5], HexBuffer, j);
                j += 2;
                common.ToAsciiHex(pData[4], HexBuffer, j);
                j += 2;
                common.ToAsciiHex(pData[3], HexBuffer, j);
                j += 2;
                common.ToAsciiHex(0x00, HexBuffer, j);
                j += 2;

                // Words 0–3 of row 0 in both buffers take that text, four characters each,
                // replacing what the hex file put there. The same values are therefore both
                // written and expected during verification.
                pageBuffer[0].InsertData(0, HexBuffer, 0);
                pageBuffer[0].InsertData(1, HexBuffer, 4);
                pageBuffer[0].InsertData(2, HexBuffer, 8);
                pageBuffer[0].InsertData(3, HexBuffer, 12);

                inputBuffer[0].InsertData(0, HexBuffer, 0);
                inputBuffer[0].InsertData(1, HexBuffer, 4);
                inputBuffer[0].InsertData(2, HexBuffer, 8);
                inputBuffer[0].InsertData(3, HexBuffer, 12);
            }


            // Runs once on every row of both buffers, after all insertions and before any SendData
            // or comparison.
            for (int i = 0; i < 226; i++)
            {
                pageBuffer[i].FormatData();
                inputBuffer[i].FormatData();
            }

            pData[0] = 0x14;   // Begin programming command
            // A failure here and below throws out to doProgram, which reports it as a false
            // result.
            if (ComWrite(pData, 0, 1) == false)
                throw new Exception("Failed begin write!");

            OnAnnounceProgress(2, "Writing...");
            Debug.WriteLine("Programming Device \r\n");

            int numAttempts;
            // Writes indices 0–213, the program and EEProm rows; configuration rows 214–225 are
            // sent only after verification.
            for (page = 0; page < 214; page++)
            {
                if ((pageBuffer[page].GetRowType() == eType.Configuration) && (m_ConfigBitEnable == false))
                {
                    Debug.WriteLine("Skipping config row.");
                    continue;
                }
                if (SkipRowPM(pageBuffer[page], deviceFamily) == false)
                {
                    numAttempts = 0;
                    // A failed row is retried after a 500 ms pause. The failure that finds
                    // numAttempts already at 21 throws, so at most 22 SendData calls are made per
                    // row.
                    while (true)
                    {
                        try
                        {
                            pageBuffer[page].SendData();
                        }
                        catch(Exception e)
                        {
                            if (numAttempts++ > 20)
                            {
                                throw new Exception("Failed to write row - " + e.Message);
                            }
                            Thread.Sleep(500);
                            continue;
                        }
                        break;
                    }
                }

                    if ((pageBuffer[page].GetRowType() == eType.Configuration) && (pageBuffer[page].GetRowNumber() == 0) && (deviceFamily == eFamily.PIC24H))
                        Debug.WriteLine("Config Bits sent.\r\n");

                // E.g. page 43 gives 2 + 2107/86 = 2 + 24 = 26%. From page 86 onward the value is
                // capped at 51.
                OnAnnounceProgress(Math.Min(2 + ((page * 49) / 86), 51), "Writing");
            }

            Debug.WriteLine("Verifying \r\n");
            bool match = true;
            UInt32 addr = 0;

            // Only the 86 program rows are read back; EEProm and configuration rows are never
            // verified.
            for (page = 0; page < 86; page++)
            {
                if (SkipRowPM(pageBuffer[page], deviceFamily))
                    continue;

                Boolean rd = false;
                numAttempts = 0;
                // Same retry scheme as the write loop, but the limit is 122 ReadData calls.
                while (true)
                {
                    try
                    {
                        rd = pageBuffer[page].ReadData();
                    }
                    catch(Exception e)
                    {
                        if (numAttempts++ > 120)
                        {
                            throw new Exception("Failed to write row - " + e.Message);
                        }
                        Thread.Sleep(500);
                        continue;
                    }
                    break;
                }

                if (rd == true)
                {
                    addr = pageBuffer[page].GetRowAddress();
                    for (int j = 0; j < pageBuffer[page].GetRowSize(); j++)	//compare row with this programmed memory
                    {
                        // The expected value takes inputBuffer bytes in reverse order, and
                        // pageBuffer must hold them forward. E.g. inputBuffer bytes 12 34 56 give
                        // c = 0x563412, so pageBuffer must read 56 34 12.
                        int c = ((inputBuffer[page].GetRowByte(3 * j + 2) << 16) + (inputBuffer[page].GetRowByte(3 * j + 1) << 8) + inputBuffer[page].GetRowByte(3 * j));
                        int r = ((pageBuffer[page].GetRowByte(3 * j + 0) << 16) + (pageBuffer[page].GetRowByte(3 * j + 1) << 8) + pageBuffer[page].GetRowByte(3 * j + 2));
                        if (c != r)
                        {
                            match = false;
                            throw new Exception("Verification failed @address: " + Convert.ToString(addr, 16) + ", expected: " + Convert.ToString(c, 16) + "  , got: " + Convert.ToString(r, 16));
                        }
                        // The reported address starts at the row's GetRowAddress and advances by 2
                        // per word.
                        addr += 2;
                    }
                }
                else
                {
                    throw new Exception("Problem reading program memory during verification.\r\n");
                }

                if (match == false)
                    break;

                // E.g. the last page, 85, gives 51 + 4165/86 = 51 + 48 = 99%, with 100 sent on
                // completion.
                OnAnnounceProgress(51 + ((page * 49) / 86), "Verifying");
            }

            if (match == false)
                throw new Exception("Verification failed, programmed program memory does not match hex file contents!\r\n");

            if (m_ConfigBitEnable == true)
            {
                // Configuration rows are sent once each, with no retry, and only after program
                // memory has verified.
                for ( int i = 0; i < 226; i++ )
                {
                    if ( pageBuffer[i].GetRowType() == eType.Configuration)
                        pageBuffer[i].SendData();
                }
            }
            pData[0] = 0x15;      // program finished      
            if (ComWrite(pData, 0, 1) == false)
                throw new Exception("Failed write completion!");

            // Version 0 also results when GetVersion's exchange failed.
            if ((m_FirmwareVersion == 0) || (m_ConfigBitEnable == true))
                pData[0] = 0x08;       //ask target to reset
            else
                pData[0] = 0x13;       //Ask target to reset without erasing config bits.
            if (ComWrite(pData, 0, 1) == false)
                return;

            Debug.WriteLine("Done.\r\n");
            OnAnnounceProgress(100, "Complete");
            OnAnnounceResult(true, "Success");
        }



        void ParseDeviceLine(String devline)
        {
            // Expects six comma-separated fields: name, hex ID, hex process ID, family name, hex
            // config word, and a hex flag. Lines with any other field count are ignored.
            string[] tokens = devline.Split(new Char[] { ',' });
            if (tokens.Length != 6)
                return;

            string devname = tokens[0];
            int devID, configWord;

            // Int32.Parse throws FormatException on non-hex text, which aborts loadDeviceFile and,
            // through it, the constructor.
            devID = Int32.Parse(tokens[1], System.Globalization.NumberStyles.HexNumber);
            int processId = Int32.Parse(tokens[2], System.Globalization.NumberStyles.HexNumber);
            string ProcessorFamily = tokens[3];
            configWord = Int32.Parse(tokens[4], System.Globalization.NumberStyles.HexNumber);
            int num = Int32.Parse(tokens[5], System.Globalization.NumberStyles.HexNumber);
            Boolean smallRAM;
            // Any nonzero flag, not only 1, marks the device as SmallRAM.
            if (num != 0)
                smallRAM = true;
            else
                smallRAM = false;

            eFamily family;
            // Family names compare case-insensitively. An unrecognised name drops the line with a
            // debug message.
            if (String.Compare(ProcessorFamily, "dsPIC30F", true) == 0)
            {
                family = eFamily.dsPIC30F;

            }
            else if (String.Compare(ProcessorFamily, "dsPIC33F", true) == 0)
            {
                family = eFamily.dsPIC33F;
            }
            else if (String.Compare(ProcessorFamily, "PIC24H", true) == 0)
            {
                family = eFamily.PIC24H;
            }
            else if (String.Compare(ProcessorFamily, "PIC24F", true) == 0)
            {
                family = eFamily.PIC24F;
            }
            else if (String.Compare(ProcessorFamily, "PIC24FK", true) == 0)
            {
                family = eFamily.PIC24FK;
            }
            else if (String.Compare(ProcessorFamily, "PIC24E", true) == 0)
            {
                family = eFamily.PIC24E;
            }
            else if (String.Compare(ProcessorFamily, "dsPIC33E", true) == 0)
            {
                family = eFamily.dsPIC33E;
            }
            else
            {
                Debug.WriteLine("Problem parsing device file, unrecognized family: " + ProcessorFamily + "\r\n");
                return;
            }

            AddDevice(devname, devID, processId, family, configWord, smallRAM);
        }

        void AddDevice(String a_name, int a_Id, int a_PID, eFamily a_family, int a_ConfigWord, Boolean a_SmallRAM)
        {
            device newdevice = new device(a_name, a_Id, a_PID, a_family, a_ConfigWord, a_SmallRAM);
            devices.Add(newdevice);
        }

        public void loadDeviceFile()
        {

            //try to read device file and build up list of devices
            string deviceFile = System.Environment.CurrentDirectory + "\\" + "devices.txt";

            Debug.WriteLine("Loading Device File: " + deviceFile);

            // Created outside the try, so a missing file throws before the finally block exists. A
            // parse exception still closes the reader.
            StreamReader sr = new StreamReader(deviceFile);
            try
            {
                string devline;
                while ((devline = sr.ReadLine()) != null)
                {
                    ParseDeviceLine(devline);
                }
            }
            finally
            {
                sr.Close();
            }

            Debug.WriteLine("Device File loaded\r\n");
        }

        public void doProgram(String hexFile, Boolean programConfig)
        {
            // set up program
            DateTime Start;
            TimeSpan complete;
            Start = DateTime.Now;

            try
            {
                // The order matters: connect, identify the target so CurrentDevice is set, then
                // program.
                bgApi.EstablishConnectionIfNecessary(Address);

                device dev = ReadDevice();
                if (dev == null)
                {
                    throw new Exception("Unable to connect to device!");
                }
                Debug.WriteLine(dev.name + ", Rev: " + Convert.ToString(dev.revision, 16));
                
                // Exceptions from ProgramHexFile land in the catch below and become a false
                // result. Paths inside it that return early raise no result at all.
                ProgramHexFile(hexFile, programConfig);
            }
            catch (Exception e)
            {
                //notify of error
                OnAnnounceResult(false, e.Message);
            }
            finally
            {
                // The connection is dropped after success, failure or an early return.
                bgApi.DropConnection();
            }

            complete = DateTime.Now - Start;
            string status = "Completed in " + complete.ToString() + "s.";
            Debug.WriteLine(status);
        }
    }
}
