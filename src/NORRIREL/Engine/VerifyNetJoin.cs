/*
 * Shows a Yes/No confirmation asking whether to accept an incoming network connection. conn and
 * NetServer must be assigned before Initialize, which titles the panel with the remote address and
 * skips base initialisation when conn is null. Yes or No reports the choice to the server, if one
 * is set, and then closes the panel.
 */
using NORRIREL.NetPlay;
using NORRIREL.NetPlay.NetLib;

namespace NORRIREL.Engine
{
    public class VerifyNetJoin : ConfirmationPanel
    {
        public NetConn conn = null;
        public WPPNetServer NetServer = null;

        public Panel YesTransitionsToPanel;
        public Panel NoTransitionsToPanel;


        public VerifyNetJoin(WPP app)
            : base(app)
        {
            OKButtonText = "Yes";
            CancelButtonText = "No";

            Title = "Accept Connection";
            TitleImage = null;
            YesTransitionsToPanel = null;
            NoTransitionsToPanel = null;
        }

        public override void Initialize()
        {
            if (conn != null)
            {
                Title = "Accept " + conn.RemoteEndpoint.Address.ToString() + "?";
                base.Initialize();
            }
        }


        public override void HandleYes()
        {
            if (NetServer != null)
            {
                NetServer.ConnectionVerified(conn);
            }
            // The panel closes even when no server is set, so the connection then goes unanswered.
            this.TellOwnerToCloseUs();
        }

        public override void HandleNo()
        {
            if (NetServer != null)
            {
                NetServer.ConnectionRejected(conn);
            }
            this.TellOwnerToCloseUs();
        }
    }
}
