/*
 * Holds one device's identity, firmware version and network membership, and formats them as a
 * one-line label; nested enums list bootloader and transmitter kinds.
 */
using System;
using BaseStationNet.Properties;

namespace BaseStationNet
{
  public class Device
  {

    public string Name { get; set; }
    public ulong Address { get; set; }
    public Int32 DeviceType {get; set;}
    public bool InBootLoader { get; set; }
    public UInt16 Version { get; set; }
    public bool OnMyNetwork { get; set; }

    public string VersionString
    {
      // The high byte is the major number and the low byte the minor, so 0x0102 gives "1.2"; zero
      // shows as unknown.
      get { return (Version == 0) ? "?.?" : (Version >> 8).ToString() + "." + (Version & 0xFF).ToString(); }
    }

    public override string ToString()
    {
      // DeviceType 1 reads as a transmitter and any other value as handheld; only the low 32 bits
      // of Address appear, as eight hex digits.
      return
        (DeviceType == 1 ? Resources.Transmitter : Resources.HandHeldDevice) +
        " (" + (Address & 0xFFFFFFFF).ToString("X8") + ") " +
        (OnMyNetwork ? Resources.OnMyNetwork : Resources.NotOnMyNetwork) + 
        (InBootLoader ? Resources.NoFirmwareLoaded : " v" + VersionString);
    }

    public enum BootloaderType
    {
      Unchecked = 0,
      XBeeDirect = 1,
      BluetoothDirect = 2,
      SDHexReader = 3,
      Missing = 0xF0,
      Unknown = 0xFF
    }

    public enum TransmitterTypes
    {
      LoadCell_Kg = 0,
      DockAlertLaser_Mm = 1,
      Inclinometer_TenthDegrees = 2,
      RunningLineMonitor_Kg_Mm_Mmps = 3,
      Pressure_Sensor_Psi = 4,
    }


  }
}
