using System;
using System.IO.Ports;
using TelemetryNet;

namespace BgApiDriver
{
    public class device
    {
        public string name;
        public int Id;
        public eFamily fname;
        public UInt32 ConfigPage;
        public UInt32 ConfigWord;
        public int revision;
        public int ProcessID;
	 public Boolean SmallRAM;	//Some PIC24F 64k devices have 16k RAM

        public device(string a_name, int a_Id, int a_PID, eFamily a_fname, int a_num, Boolean a_SmallRAM)
        {
            this.Id = a_Id;
            this.name = a_name;
            this.fname = a_fname;
            this.ProcessID = a_PID;
            // Rounds down to a multiple of 1024. For example, 0x15FF8 (90104) gives 0x15C00
            // (89088).
            this.ConfigPage = (UInt32)(((a_num / 1024) * 1024));
            this.ConfigWord = (UInt32)a_num;
            // Stays zero until ReadDevice stores the revision read from the board.
            this.revision = 0;
		this.SmallRAM = a_SmallRAM;
        }
    }
}
