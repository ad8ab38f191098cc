using System;
using System.Collections.Generic;
using System.Threading;

namespace IXTANIX.Communication
{
    /// <summary>
    /// Generic IXTANIX Device
    /// </summary>
    public abstract class DeviceIXTANIX
    {
        #region Event Handlers

        /// <summary>
        /// Both backing fields start null and become null again once the last handler is removed,
        /// so every raise checks them for null first.
        /// </summary>
        private EventHandler mNewDeviceEvent;
        private EventHandler mIDChangeEvent;

        /// <summary>
        /// Event occurring when a new device is detected.
        /// </summary>
        public event EventHandler NewDeviceEvent
        {
            add
            {
                // Lock-free subscribe: the exchange only succeeds if no other thread replaced the
                // delegate since it was read. Otherwise the loop retries with the newer list, so
                // concurrent subscriptions are not lost.
                EventHandler EvHandler = mNewDeviceEvent;
                EventHandler EvSubHandler;
                do
                {
                    EvSubHandler = EvHandler;
                    EventHandler EvCombined = (EventHandler)Delegate.Combine(EvSubHandler, value);
                    EvHandler = Interlocked.CompareExchange<EventHandler>(ref mNewDeviceEvent, EvCombined, EvSubHandler);
                } while (EvHandler != EvSubHandler);
            }
            remove
            {
                EventHandler EvHandler = mNewDeviceEvent;
                EventHandler EvSubHandler;
                do
                {
                    EvSubHandler = EvHandler;
                    // Delegate.Remove returns null when the last handler goes, which leaves the
                    // event unraised.
                    EventHandler EvRemoved = (EventHandler)Delegate.Remove(EvSubHandler, value);
                    EvHandler = Interlocked.CompareExchange<EventHandler>(ref mNewDeviceEvent, EvRemoved, EvSubHandler);
                } while (EvHandler != EvSubHandler);
            }
        }

        /// <summary>
        /// Event occurring when the IDs of the device have been changed, implying that a new device has been detected
        /// </summary>
        public event EventHandler IdChangeEvent
        {
            add
            {
                // Same compare-and-swap retry as NewDeviceEvent, so concurrent add and remove
                // calls do not overwrite each other.
                EventHandler EvHandler = mIDChangeEvent;
                EventHandler EvSubHandler;
                do
                {
                    EvSubHandler = EvHandler;
                    EventHandler EvCombined = (EventHandler)Delegate.Combine(EvSubHandler, value);
                    EvHandler = Interlocked.CompareExchange<EventHandler>(ref mIDChangeEvent, EvCombined, EvSubHandler);
                } while (EvHandler != EvSubHandler);
            }
            remove
            {
                EventHandler EvHandler = mIDChangeEvent;
                EventHandler EvSubHandler;
                do
                {
                    EvSubHandler = EvHandler;
                    EventHandler EvRemoved = (EventHandler)Delegate.Remove(EvSubHandler, value);
                    EvHandler = Interlocked.CompareExchange<EventHandler>(ref mIDChangeEvent, EvRemoved, EvSubHandler);
                } while (EvHandler != EvSubHandler);
            }
        }

        #endregion

        #region Device constants

        /// <summary>
        /// Current connection status of the device
        /// </summary>
        protected ConnectionStatus Status;

        /// <summary>
        /// Mode selected for the communication
        /// </summary>
        protected ConnectionMode Mode;

        /// <summary>
        /// Various device constants
        /// </summary>
        public ConnectedDeviceID DeviceID;

        /// <summary>
        /// Communication thread
        /// </summary>
        private Thread mComThread;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public DeviceIXTANIX()
        {
            // Set explicitly because CONNECTED is the enum's value 0, so an unassigned Status
            // would already read as connected.
            Status = ConnectionStatus.DISCONNECTED;
            DeviceID.NumeroSerie = 0;
            DeviceID.IDEquipo = 0;
            DeviceID.AcabadoEquipo = 0;
            DeviceID.VersionDatos = 0;
            DeviceID.VersionLCD = 0;
            DeviceID.VersionBase = 0;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DeviceIXTANIX()
        {

        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// Connect to the device, must be overwritten by derived class to accomodate communication
        /// mode specific commands
        /// </summary>
        protected abstract void Connect();

        /// <summary>
        /// Disconnect to the device, must be overwritten by derived class to accomodate communication
        /// mode specific commands
        /// </summary>
        protected abstract void Disconnect();

        /// <summary>
        /// Read the device informations, must be overwritten by derived class to accomodate communication
        /// mode specific commands
        /// </summary>
        protected abstract void ReadDeviceID();

        #endregion

        #region Public methods

        /// <summary>
        /// Setup the device with default parameters (mostly concning communications)
        /// </summary>
        public abstract void DefaultSetup();

        /// <summary>
        /// Get the connection status
        /// </summary>
        /// <returns>
        /// The connection status
        /// </returns>
        public ConnectionStatus GetConnectionStatus()
        {
            return Status;
        }

        /// <summary>
        /// Get the connection mode
        /// </summary>
        /// <returns>
        /// The connection mode
        /// </returns>
        public ConnectionMode GetConnectionMode()
        {
            return Mode;
        }

        /// <summary>
        /// Is the device connected
        /// </summary>
        /// <returns>
        /// If the device is connected or not
        /// </returns>
        public bool IsConnected()
        {
            // CONNECTING and RECONNECTING both count as not connected.
            if (Status == ConnectionStatus.CONNECTED)
                return true;
            return false;
        }

        /// <summary>
        /// Start communication with the device
        /// </summary>
        public void Open()
        {
            // Status must be CONNECTING before the thread starts, so its first pass attempts
            // Connect.
            Status = ConnectionStatus.CONNECTING;
            mComThread = new Thread(CommunicationThread);
            // A background thread does not keep the process alive on exit.
            mComThread.IsBackground = true;
            mComThread.Start();
        }

        /// <summary>
        /// Stop communication with the device
        /// </summary>
        public void Close()
        {
            // Only signals the thread. It calls Disconnect and exits on a later pass, which can
            // take up to about 1.5 s while in CONNECTED.
            Status = ConnectionStatus.DISCONNECTED;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Thread responsible of the connection to the device
        /// </summary>
        protected void CommunicationThread()
        {
            try
            {
                bool endThread = false;
                while (!endThread)
                {
                    // Each pass acts on the current Status, then waits 500 ms before re-reading
                    // it.
                    switch (Status)
                    {
                        case ConnectionStatus.CONNECTING:
                            try
                            {
                                Connect();
                                ReadDeviceID();
                                // Handlers run on this thread, before Status becomes CONNECTED. An
                                // exception thrown by a handler lands in the catch below, so the
                                // connection is retried.
                                if (mNewDeviceEvent != null)
                                    mNewDeviceEvent(this, EventArgs.Empty);
                                // The swap only happens if Status is still CONNECTING, so a
                                // Close() made during Connect is not overwritten.
                                Interlocked.CompareExchange<ConnectionStatus>(ref Status, ConnectionStatus.CONNECTED, ConnectionStatus.CONNECTING);
                            }
                            catch (Exception)
                            {
                                // Do not leave anything
                            }
                            // On any failure Status stays CONNECTING, and the connection is
                            // retried after 500 ms.
                            break;

                        case ConnectionStatus.CONNECTED:
                            try
                            {
                                // While connected, the ID is polled about every 1.5 s (1000 ms
                                // here plus the 500 ms below). Any read failure is treated as a
                                // lost link.
                                ReadDeviceID();
                                Thread.Sleep(1000);
                            }
                            catch (Exception)
                            {
                                // Close connection and reconnect
                                try
                                {
                                    Disconnect();
                                }
                                catch (Exception)
                                {
                                    // Do not leave anything
                                }
                                // Conditional for the same reason as above: a concurrent Close()
                                // keeps priority over reconnecting.
                                Interlocked.CompareExchange<ConnectionStatus>(ref Status, ConnectionStatus.RECONNECTING, ConnectionStatus.CONNECTED);
                            }
                            break;

                        case ConnectionStatus.RECONNECTING:
                            try
                            {
                                Connect();
                                // ConnectedDeviceID is a struct, so this is a copy that
                                // ReadDeviceID cannot change.
                                ConnectedDeviceID lDevID = DeviceID;
                                ReadDeviceID();
                                // Only the equipment ID and serial number identify a device. A
                                // change in version fields alone raises no event.
                                if (lDevID.IDEquipo != DeviceID.IDEquipo ||
                                   lDevID.NumeroSerie != DeviceID.NumeroSerie)
                                {
                                    // New ID implies new device
                                    if (mIDChangeEvent != null)
                                        mIDChangeEvent(this, EventArgs.Empty);
                                }
                                // On failure Status stays RECONNECTING, and the connection is
                                // retried every 500 ms until it succeeds or Close() is called.
                                Interlocked.CompareExchange<ConnectionStatus>(ref Status, ConnectionStatus.CONNECTED, ConnectionStatus.RECONNECTING);
                            }
                            catch (Exception)
                            {
                                // Close connection and continue reconnecting
                                try
                                {
                                    Disconnect();
                                }
                                catch (Exception)
                                {
                                    // Do not leave anything
                                }
                            }
                            break;
                        case ConnectionStatus.DISCONNECTED:
                            // Close connection and end thread
                            try
                            {
                                Disconnect();
                                // The thread ends only after a successful Disconnect. If
                                // Disconnect fails, it is retried on every pass.
                                endThread = true;

                            }
                            catch (Exception)
                            {
                                // Do not leave anything
                            }
                            break;

                    }
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Enumerations

        /// <summary>
        /// Possible device states
        /// </summary>
        public enum ConnectionStatus
        {
            CONNECTED,
            DISCONNECTED,
            CONNECTING,
            RECONNECTING
        }

        /// <summary>
        /// Possible connection modes
        /// </summary>
        public enum ConnectionMode
        {
            /// <summary>
            /// First member, so it is the default of an unassigned Mode.
            /// </summary>
            NO_CONNECTION,
            USB,
            RTU,
            TCP
        }

        /// <summary>
        /// Structure of the second ID recieved from the device
        /// </summary>
        public struct ConnectedDeviceID
        {
            /// <summary>
            /// Together with IDEquipo, this decides whether a reconnect found a different device.
            /// </summary>
            public UInt16 NumeroSerie;
            public byte IDEquipo;
            public byte AcabadoEquipo;
            public byte VersionDatos;
            public byte VersionLCD;
            public byte VersionBase;
        }

        #endregion
    }
}
