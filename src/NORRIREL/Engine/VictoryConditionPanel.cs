/*
 * Base modal panel for one victory condition. Initialize sets the margins, centres the panel and
 * dims the screen behind it. It then fills a summary line and an overview text block from the
 * virtual Summary and OverviewText and adds a Resume button. Subclasses supply those texts and
 * must set _resumeButtonYPos before Initialize. Resume or Back leaves the menu and closes it
 * either through its owner or by clearing OwningScreen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
	public class VictoryConditionPanel : NORRIREL.Engine.Menu
	{
		protected NORRIREL.Elements.GameNode gameNode;

		protected int _resumeButtonYPos;
		protected NORRIREL.Disp.DispButton resumeButton;
		/// <summary>
		/// Read only in Initialize, so it must be set before that call.
		/// </summary>
		public bool bExtraWide;
		/// <summary>
		/// When true, closing just clears OwningScreen instead of asking the owner to close the
		/// panel.
		/// </summary>
		public bool HandleCloseOurselves;

		public VictoryConditionPanel(WPP app) : base(app)
		{
			gameNode = app.ActiveGame;
		}

		protected virtual void AddResumeButton()
		{
			// add Resume button

			resumeButton = new NORRIREL.Disp.DispButton();
			// Inset 70 from the side margin at each end: 200 wide with the 340 button width, at x
			// 155, or 255 when extra wide.
			resumeButton.DispRect = new Rectangle(Margin_Side+70, _resumeButtonYPos, ButtontWidth-140, _buttonHeight);
			resumeButton.Text = "Resume";
			resumeButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
			resumeButton.PictureColor = Color.White;
			resumeButton.AlwaysUseNormalColorForPicture = true;
			resumeButton.NormalColor = theApp.MenuNormalColor;
			resumeButton.HighlightColor = theApp.MenuHighlightColor;
			resumeButton.SelectedColor = theApp.MenuSelectedColor;
			resumeButton.DisabledColor = theApp.MenuDisabledColor;
			resumeButton.Font = ButtonFont;
			resumeButton.cmdTarget = this;
			resumeButton.cmdID = WPP.CommandID.Resume;
			resumeButton.SubjectElement = null;
			resumeButton.ObjectElement = null;

            _menuBack.AddChild(resumeButton);
		}

		protected virtual string Summary()
		{
			return "";
		}

		protected virtual string OverviewText()
		{
			return "";
		}

		public override void Initialize()
		{
			Margin_Top = 10;
			if (bExtraWide)
			{
				Margin_Side = 185;
			}
			else
			{
				Margin_Side = 85;
			}
			Margin_Title = 10;
			Margin_Bottom = 25;
			Margin_Button = 5;
			ButtontWidth = 340;
			SelfCenterOnScreen(209);
			TitleFont = theApp.PanelHeading;
			ButtonFont = theApp.MenuFont;
			bModal = true;
			DimBackground = true;

			base.Initialize();
			if (titleNode != null)
			{
				// Nudges the title 5 pixels left after the base has placed it.
				titleNode.DispRect = new Rectangle(titleNode.DispRect.X - 5, titleNode.DispRect.Y, titleNode.DispRect.Width, titleNode.DispRect.Height);
			}
			_menuBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
            _menuBack.Alpha = 240;
			DispNode dn = new DispNode();
			// Spans the button width plus both margins, less 10 each: 490 wide normally, 690 when
			// bExtraWide.
			dn.DispRect = new Rectangle(5, 58, ButtontWidth + 2 * (Margin_Side - 10), 25);
			dn.Font = theApp.NormalFont;
			dn.TextColor = Color.White;
			dn.TextAlign = NORRIREL.Disp.DispNode.Alignment.Center;
			dn.Text = Summary();
            _menuBack.AddChild(dn);
            Disp.StaticText st = new Disp.StaticText();
            st.DispRect = new Rectangle(10, 100, 450, 250);
            st.Font = theApp.SmallFont;
            st.TextColor = Color.White;
            st.TextAlign = DispNode.Alignment.Left;
            st.Text = OverviewText();
            _menuBack.AddChild(st);

			// Must come before AddButtonToTabOrderList, which uses the resumeButton this creates.
			AddResumeButton();

			AddButtonToTabOrderList(resumeButton);
			SetCurrentButton(null);
		}

		protected void HandleClose()
		{
			if (HandleCloseOurselves == false)
			{
				TellOwnerToCloseUs();
			}
			else
			{
				OwningScreen = null;
			}
		}

		public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
		{
			// Any other command is ignored.
			WPP.CommandID cid = CommandID;
			switch (cid)
			{
				case WPP.CommandID.Resume:
				case WPP.CommandID.Back:
					OnMenuOut();
					HandleClose();
					break;
			}
		}
	}
}
