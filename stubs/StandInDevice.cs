// Stand-in for the IXTANIX device, which these machines lack; it knows nothing of the device's protocol.
// The device is a plain file holding its six ID numbers separated by spaces,
// NumeroSerie IDEquipo AcabadoEquipo VersionDatos VersionLCD VersionBase (for example "1234 7 1 3 2 5");
// no file is the device unplugged.
using System;
using System.IO;
using IXTANIX.Communication;

namespace IXTANIX.Stubs
{
    /// <summary>
    /// IXTANIX device stand-in, read from a file
    /// </summary>
    public class StandInDevice : DeviceIXTANIX
    {
        /// <summary>
        /// Path of the file that is the device
        /// </summary>
        private readonly string mPath;

        /// <summary>
        /// The device file held open while connected
        /// </summary>
        private FileStream mLink;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path">Path of the file that is the device</param>
        public StandInDevice(string path)
        {
            mPath = path;
        }

        protected override void Connect()
        {
            mLink = new FileStream(mPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        protected override void Disconnect()
        {
            if (mLink != null)
                mLink.Dispose();
            mLink = null;
        }

        protected override void ReadDeviceID()
        {
            string[] lFields = File.ReadAllText(mPath).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (lFields.Length != 6)
                throw new FormatException("The device file does not hold six ID numbers: " + mPath);
            ConnectedDeviceID lDevID;
            lDevID.NumeroSerie = UInt16.Parse(lFields[0]);
            lDevID.IDEquipo = byte.Parse(lFields[1]);
            lDevID.AcabadoEquipo = byte.Parse(lFields[2]);
            lDevID.VersionDatos = byte.Parse(lFields[3]);
            lDevID.VersionLCD = byte.Parse(lFields[4]);
            lDevID.VersionBase = byte.Parse(lFields[5]);
            DeviceID = lDevID;
        }

        public override void DefaultSetup()
        {
            Mode = ConnectionMode.USB;
        }
    }
}
