/*
 * Tests the connection lifecycle of DeviceIXTANIX through StandInDevice, with a temporary file
 * standing for the hardware: writing the six IDs plugs it and deleting the file unplugs it. Each
 * test changes the file, then polls GetConnectionStatus or sleeps, because the device reacts on
 * its own schedule rather than on the test's calls. The constructor wires counters onto
 * NewDeviceEvent and IdChangeEvent, and Dispose closes the device before removing its file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXTANIX.Stubs;
using Xunit;
using Status = IXTANIX.Communication.DeviceIXTANIX.ConnectionStatus;

namespace IXTANIX.Communication.Tests
{
    /// <summary>
    /// Drives DeviceIXTANIX through the device stand-in by writing and removing its device file
    /// </summary>
    public class DeviceIXTANIXTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID name per test instance keeps tests from sharing one device file.
        /// </summary>
        private readonly string mPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".device");
        private DeviceIXTANIX mDevice;
        private int mNewDevices;
        private int mIdChanges;

        public DeviceIXTANIXTests()
        {
            mDevice = new StandInDevice(mPath);
            mDevice.DefaultSetup();
            mDevice.NewDeviceEvent += (sender, e) => Interlocked.Increment(ref mNewDevices);
            mDevice.IdChangeEvent += (sender, e) => Interlocked.Increment(ref mIdChanges);
        }

        public void Dispose()
        {
            mDevice.Close();
            File.Delete(mPath);
        }

        /// <summary>
        /// A device whose Disconnect fails once the device is gone, as a link to an unplugged device may
        /// </summary>
        private class FailingDisconnectDevice : StandInDevice
        {
            /// <summary>
            /// The base class keeps its path private, so this copy is what lets Disconnect check
            /// whether the file still exists.
            /// </summary>
            private readonly string mPath;

            public FailingDisconnectDevice(string path) : base(path)
            {
                mPath = path;
            }

            protected override void Disconnect()
            {
                base.Disconnect();
                // The throw comes after the base has released the stream and only when the file is
                // gone, so closing a plugged device still succeeds.
                if (!File.Exists(mPath))
                    throw new IOException("The device is gone: " + mPath);
            }
        }

        private void Plug(string ids)
        {
            // Written whole, then moved in place, so that the device never shows half a file
            File.WriteAllText(mPath + ".new", ids);
            File.Move(mPath + ".new", mPath, true);
        }

        private void Unplug()
        {
            File.Delete(mPath);
        }

        /// <summary>
        /// Waiting for RECONNECTING before plugging back ensures the unplug is seen, so each call
        /// tests a real reconnection.
        /// </summary>
        private void Replug(string ids)
        {
            Unplug();
            WaitFor(Status.RECONNECTING);
            Assert.False(mDevice.IsConnected());
            Plug(ids);
            WaitFor(Status.CONNECTED);
        }

        /// <summary>
        /// Polls every 50 ms for up to 5 s; on timeout the final assertion fails, showing the
        /// expected and the actual status.
        /// </summary>
        private void WaitFor(Status status)
        {
            Stopwatch lWatch = Stopwatch.StartNew();
            while (mDevice.GetConnectionStatus() != status && lWatch.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(50);
            Assert.Equal(status, mDevice.GetConnectionStatus());
        }

        [Fact]
        public void OpenWaitsForTheDeviceThenRaisesNewDeviceOnce()
        {
            mDevice.Open();
            // With no device file for over a second, the device stays CONNECTING and raises
            // nothing.
            Thread.Sleep(1200);
            Assert.Equal(Status.CONNECTING, mDevice.GetConnectionStatus());
            Assert.Equal(0, mNewDevices);

            Plug("1234 7 1 3 2 5");
            WaitFor(Status.CONNECTED);
            Assert.Equal(1, mNewDevices);
            Assert.True(mDevice.IsConnected());
            Assert.Equal(DeviceIXTANIX.ConnectionMode.USB, mDevice.GetConnectionMode());
            Assert.Equal(new DeviceIXTANIX.ConnectedDeviceID
            {
                NumeroSerie = 1234, IDEquipo = 7, AcabadoEquipo = 1, VersionDatos = 3, VersionLCD = 2, VersionBase = 5
            }, mDevice.DeviceID);
        }

        [Fact]
        public void ReconnectionRaisesIdChangeOnlyForAnotherSerialOrEquipmentId()
        {
            Plug("1234 7 1 3 2 5");
            mDevice.Open();
            WaitFor(Status.CONNECTED);

            // Same serial 1234 and IDEquipo 7 with other versions: DeviceID is updated
            // (VersionBase 9) but IdChangeEvent stays silent.
            Replug("1234 7 9 9 9 9");
            Assert.Equal(0, mIdChanges);
            Assert.Equal(9, mDevice.DeviceID.VersionBase);

            // Serial 1234 becomes 4321, so one IdChangeEvent.
            Replug("4321 7 9 9 9 9");
            Assert.Equal(1, mIdChanges);

            // Only IDEquipo changes, 7 to 8, which also counts; NewDeviceEvent stays at one
            // because these reconnections raise only IdChangeEvent.
            Replug("4321 8 9 9 9 9");
            Assert.Equal(2, mIdChanges);
            Assert.Equal(1, mNewDevices);
        }

        [Fact]
        public void CloseDisconnectsAndLaterChangesRaiseNothing()
        {
            Plug("1234 7 1 3 2 5");
            mDevice.Open();
            WaitFor(Status.CONNECTED);

            mDevice.Close();
            Assert.Equal(Status.DISCONNECTED, mDevice.GetConnectionStatus());
            Assert.False(mDevice.IsConnected());

            // The thread ends within one turn of its loop; then the device goes and comes back as another
            Thread.Sleep(1600);
            Unplug();
            Thread.Sleep(1600);
            Plug("4321 8 1 3 2 5");
            Thread.Sleep(1600);
            // Neither the unplug nor a device with a new serial and IDEquipo brought the closed
            // device back or raised an event.
            Assert.Equal(Status.DISCONNECTED, mDevice.GetConnectionStatus());
            Assert.Equal(1, mNewDevices);
            Assert.Equal(0, mIdChanges);
        }

        [Fact]
        public void CloseWhileConnectingOrReconnectingIsKept()
        {
            // Closing from inside an event handler must leave the device DISCONNECTED rather than
            // be overwritten by the connection that raised the event.
            EventHandler lClose = (sender, e) => mDevice.Close();
            mDevice.NewDeviceEvent += lClose;
            Plug("1234 7 1 3 2 5");
            mDevice.Open();
            Thread.Sleep(1600);
            Assert.Equal(Status.DISCONNECTED, mDevice.GetConnectionStatus());
            Assert.Equal(1, mNewDevices);

            mDevice.NewDeviceEvent -= lClose;
            mDevice.IdChangeEvent += lClose;
            mDevice.Open();
            WaitFor(Status.CONNECTED);
            Unplug();
            WaitFor(Status.RECONNECTING);
            Plug("4321 7 1 3 2 5");
            Thread.Sleep(1600);
            Assert.Equal(Status.DISCONNECTED, mDevice.GetConnectionStatus());
            Assert.Equal(1, mIdChanges);
        }

        [Fact]
        public void FailingDisconnectKeepsReconnecting()
        {
            // No DefaultSetup or counters here; the test only needs the reconnection to complete
            // after Disconnect throws on the unplug.
            mDevice = new FailingDisconnectDevice(mPath);
            Plug("1234 7 1 3 2 5");
            mDevice.Open();
            WaitFor(Status.CONNECTED);
            Replug("1234 7 1 3 2 5");
        }

        [Fact]
        public void RemovedHandlerIsNoLongerCalled()
        {
            int lRemovedCalls = 0;
            EventHandler lRemoved = (sender, e) => Interlocked.Increment(ref lRemovedCalls);
            mDevice.NewDeviceEvent += lRemoved;
            mDevice.IdChangeEvent += lRemoved;
            mDevice.NewDeviceEvent -= lRemoved;
            mDevice.IdChangeEvent -= lRemoved;

            Plug("1234 7 1 3 2 5");
            mDevice.Open();
            WaitFor(Status.CONNECTED);
            Replug("4321 7 1 3 2 5");

            // The removed handler saw neither event, while the constructor's handlers still fired
            // once each.
            Assert.Equal(0, lRemovedCalls);
            Assert.Equal(1, mNewDevices);
            Assert.Equal(1, mIdChanges);
        }
    }
}
