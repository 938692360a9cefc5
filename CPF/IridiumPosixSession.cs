/*
 * Runs a POSIX session over the Iridium modem port, tracking whether a call is connected and
 * whether the modem's data handler has been released. Connect releases the handler, dials and
 * waits for the modem's reply. Disconnect reattaches the handler only if it was released, and the
 * finalizer calls Disconnect.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using CPF.PosixClient;

namespace CPF
{
    public class IridiumPosixSession: PosixSession
    {
        #region variables
        private bool isConnected;
        private bool handlerReleased;

        #endregion

        #region properties
        public bool IsConnected
        {
            get { return isConnected; }
            protected set { isConnected = value; }
        }

        public bool HandlerReleased
        {
            get { return handlerReleased; }
            protected set { handlerReleased = value; }
        }
        #endregion

        #region constructor

        public IridiumPosixSession()
            : base(IModem.iModemPort)
        {
            // Both constructors reach this line, since the modem overload chains to this one.
            this.bSendExtraCRLF = true; //Blue Iridium var.
        }

        public IridiumPosixSession(HWModules.NAL_A3LAR modem)
            : this()
        {
        }
        #endregion


        #region methods
        public int Connect(byte[] phonenumber) //byte array prefaced with AT for IModem Class
        {
            IModem.ReleaseDataHandler();
            HandlerReleased = true;
            IModem.dialNumber(phonenumber);
            
            int modemreply;
            int rtval = 0;
            // Waits with a limit of 90 for either string; the index of the match picks the result.
            modemreply = ExpectEither(90, new string[] {"NO CARRIER", "CONNECT"});
            // Returns 0 when connected, -1 on NO CARRIER, and -2 when neither reply arrived.
            if (modemreply >= 0)
            {
                Debug.Print("IRIDIUM Modem Response: " + modemreply);

                if (modemreply == 0)
                {
                    Debug.Print("NO CARRIER received.");
                    rtval = -1;
                }
                else
                {
                    if (modemreply == 1)
                    {
                        Debug.Print("Unit Connected! ");
                        this.IsConnected = true;
                        rtval = 0;
                    }
                }
                return rtval;
            }
            else
            {
                return -2;
            }
            

        }

        public void Disconnect()
        {
            // Reattaching only after a release keeps a session that never dialled from attaching
            // the handler.
            if (HandlerReleased)
            {
                IModem.AttachDataHandler();
            }

            this.IsConnected = false;
        }
        #endregion

        #region destructor

        ~IridiumPosixSession()
        {
            //disconnects from the server
            Disconnect();
        }

        #endregion
    }
}
