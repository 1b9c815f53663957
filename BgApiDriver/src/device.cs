/*
 * Describes one target device parsed from a devices.txt line, plus the revision that ReadDevice
 * fills in.
 */
using System;
using TelemetryNet;

namespace BgApiDriver
{
    public class device
    {
        public string name;
        public int Id;
        public eFamily family;
        public UInt32 ConfigPage;
        public UInt32 ConfigWord;
        public int revision;
        public int ProcessID;
	 public Boolean SmallRAM;	//Some PIC24F 64k devices have 16k RAM

        public device(string a_name, int a_Id, int a_PID, eFamily a_family, int a_ConfigWord, Boolean a_SmallRAM)
        {
            this.Id = a_Id;
            this.name = a_name;
            this.family = a_family;
            this.ProcessID = a_PID;
            // ConfigPage is ConfigWord rounded down to a multiple of 1024 by integer division;
            // e.g. 0x157FE (88062) / 1024 = 85, times 1024 = 0x15400.
            this.ConfigPage = (UInt32)((a_ConfigWord / 1024) * 1024);
            this.ConfigWord = (UInt32)a_ConfigWord;
            this.revision = 0;
		this.SmallRAM = a_SmallRAM;
        }
    }
}
