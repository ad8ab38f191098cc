using System;
using IXTANIX.Communication;
using IXTANIX.Stubs;

namespace IXTANIX.Example
{
    /// <summary>
    /// Opens the device stand-in on a device file and prints its state for each line read
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- DEVICE_FILE");
                return 1;
            }
            DeviceIXTANIX device = new StandInDevice(args[0]);
            device.DefaultSetup();
            device.NewDeviceEvent += (sender, e) => PrintID("New device", device);
            device.IdChangeEvent += (sender, e) => PrintID("ID change", device);
            device.Open();
            // Reading blocks, so output appears once per line entered, empty lines included.
            while (Console.ReadLine() != null)
                Console.WriteLine("{0} {1} {2}", device.GetConnectionMode(), device.GetConnectionStatus(), device.IsConnected());
            device.Close();
            Console.WriteLine(device.GetConnectionStatus());
            return 0;
        }

        static void PrintID(string what, DeviceIXTANIX device)
        {
            DeviceIXTANIX.ConnectedDeviceID id = device.DeviceID;
            Console.WriteLine("{0}: NumeroSerie {1} IDEquipo {2} AcabadoEquipo {3} VersionDatos {4} VersionLCD {5} VersionBase {6}",
                what, id.NumeroSerie, id.IDEquipo, id.AcabadoEquipo, id.VersionDatos, id.VersionLCD, id.VersionBase);
        }
    }
}
