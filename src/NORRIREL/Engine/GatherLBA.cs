/*
 * Confirms and carries out a one-time reinforcement of a base's airfields with land-based planes
 * from nearby friendly bases. Initialize first totals the planes that could move and builds a
 * message from that total. It then lays out the panel, showing Yes only when the total is above
 * zero. Choosing Yes repeats the same neighbour selection and moves the planes into the base's
 * LBAConcentrate. It reports them through the app's start, add and send calls, and every other
 * command just closes the panel. Because LBAConcentrate is then above zero, a later opening
 * reports the base as already reinforced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORRIREL.Disp;
using NORRIREL.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using static NORRIREL.WPP;


namespace NORRIREL.Engine
{
	// A modal menu that confirms a player request to move half the ground planes from neighboring bases
	// --------------------------------------------------------------------------
	public class GatherLBA : Menu
	{
		private Location _loc;
		private LocationPanel _locPanel;
		private DispButton yesButton;
		private DispButton noButton;
		/// <summary>
		/// Total from CalcNumPlanesToGather; it stays 0 when the base was already reinforced, which
		/// hides the Yes button.
		/// </summary>
		private uint _numPlanesToReinforce;

		public string SummaryMsg;
		private StaticText SummaryNode;
		List<Location> neighbors = new List<Location>();

		public GatherLBA(WPP app, Location loc, LocationPanel locPanel)
			: base(app)
		{
			_loc = loc;
			_locPanel = locPanel;
		}


		protected DispButton AddYesOrNoButton(bool bYes)
		{
			DispButton button = new DispButton();
			button.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
			button.PictureColor = Color.White;
			button.AlwaysUseNormalColorForPicture = true;
			button.NormalColor = theApp.MenuNormalColor;
			button.HighlightColor = theApp.MenuHighlightColor;
			button.SelectedColor = theApp.MenuSelectedColor;
			button.DisabledColor = theApp.MenuDisabledColor;
			button.Font = ButtonFont;
			button.cmdTarget = this;
			button.SubjectElement = null;
			button.ObjectElement = null;
			if (bYes)
			{
				button.Text = "Yes";
				// Yes sits one and a half button heights above No, which is at y 230 inside the
				// menu back.
				button.DispRect = new Rectangle(Margin_Side + 70, 230-(int) (1.5 *_buttonHeight), ButtontWidth - 140, _buttonHeight);
				button.cmdID = CommandID.CofirmYes;
			}
			else 
			{
				button.Text = "No";
				button.DispRect = new Rectangle(Margin_Side + 70, 230, ButtontWidth - 140, _buttonHeight);
				button.cmdID = CommandID.ConfirmNo;
			}
			_menuBack.AddChild(button);
			return button;
		}

		protected void CalcNumPlanesToGather()
		{
			_numPlanesToReinforce = 0;
			// Any earlier concentration at this base blocks a second one and leaves the total at
			// 0.
			if (_loc.LBAConcentrate == 0)
			{
				foreach (Location.SeaRouteConnection connection in _loc.ConnectedBases)
				{
					
					Location locOther = connection._locTo;
					if (locOther.side == _loc._side)  // Is Base Friendly?
					{
						if(connection._distance <= 1500) // this is a neighbor base
						{
							if(locOther.Airplanes > 0)
							{
								// A neighbour gives half its planes rounded up: 5 planes give 3, 1
								// plane gives 1. The Min keeps the amount no larger than what the
								// neighbour holds.
								uint planesToMove = (uint) Math.Ceiling(locOther.Airplanes/2.0);
								planesToMove = Math.Min(locOther.Airplanes, planesToMove);
								_numPlanesToReinforce += planesToMove;
							}
						}
					}
				}
			}
		}

		protected void SetSummaryMsg()
		{
			// The already-reinforced case is tested first, so its message wins even though the
			// total is then 0.
			if (_loc.LBAConcentrate > 0)
			{
				SummaryMsg = "Airfields at this base have already been reinforced this month.";
			}
			else if (_numPlanesToReinforce > 0)
			{
				SummaryMsg = "This base can be reinforced by land-based aircraft from nearby bases.  Up to one-half the aircraft at neighboring bases will be transfered to this base, adding ";
				SummaryMsg += _numPlanesToReinforce.ToString() + " planes to ";
				SummaryMsg += _loc.name + " airfields.  Do you want to reinforce this base?";
			}
			else
			{
				SummaryMsg = "There are no land-based aircraft at neighboring bases in range to concentrate here.";
			
			}
					
		}

		public override void Initialize()
		{
			// The total must be known before SetSummaryMsg and the button setup, which both choose
			// their text from it.
			CalcNumPlanesToGather();
			Title = "Reinforce Airfields";
			MenuFontColor = Color.White;
			SetSummaryMsg();

			Margin_Top = 10;
			Margin_Side = 10;
			Margin_Title = 10;
			Margin_Bottom = 15;
			Margin_Button = 5;
			ButtontWidth = 580;
			SelfCenterOnScreen(149); // recalc posn of containing rectangle
			Height = 300;
			TitleFont = theApp.PanelHeading;
			ButtonFont = theApp.MenuFont;
			bModal = true;
			

			base.Initialize();

			_menuBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
			_menuBack.Alpha = 240;

			SummaryNode = new StaticText();
			SummaryNode.DispRect = new Rectangle(50, 60, 500, 150);
			SummaryNode.Text = SummaryMsg;
			SummaryNode.TextColor = Color.White;
			SummaryNode.Font = theApp.SmallFont;
			_menuBack.AddChild(SummaryNode);
			_rootDispNode.DispRect = theApp.ScreenRect;
			yesButton = AddYesOrNoButton(true);
			noButton = AddYesOrNoButton(false);
			// With nothing to move, Yes is hidden and No becomes Resume; it still sends ConfirmNo,
			// which only closes the panel.
			if (_numPlanesToReinforce > 0)
			{
				yesButton.IsVisible = true;
				noButton.Text = "No";
			}
			else
			{
				yesButton.IsVisible = false;
				noButton.Text = "Resume";
			}

		}

		protected void ClosePanel()
		{
			OnMenuOut();
			OwningScreen = null;
		}

		protected void ReinforceThisBase()
		{
			// The outgoing batch is started before any neighbour is added and sent only after the
			// loop, so every moved amount goes out together.
			theApp.StartSendLBAConcentrate(_loc);
			foreach (Location.SeaRouteConnection connection in _loc.ConnectedBases)
			{

				Location locOther = connection._locTo;
				// Must choose the same bases and amounts as CalcNumPlanesToGather so the planes
				// moved match the total the player was shown.
				if (locOther.side == _loc._side)  // Friendly?
				{
					if (connection._distance <= 1500) // this is a neighbor base
					{
						if (locOther.Airplanes > 0)
						{
							uint planesToMove = (uint)Math.Ceiling(locOther.Airplanes / 2.0);
							planesToMove = Math.Min(locOther.Airplanes, planesToMove);

							// Planes leave the neighbour and are added to this base's
							// LBAConcentrate, which also marks the base as reinforced for later
							// openings.
							locOther.Airplanes -= planesToMove;
							_loc.LBAConcentrate += planesToMove;
							theApp.AddToSendLBAConcentrate(locOther, (UInt16)planesToMove);
						}
					}
				}
			}
			theApp.SendLBAConcentrate();
			// The location panel's aircraft display is refreshed before this panel closes.
			_locPanel.UpdateAircraftDisplay();
			ClosePanel();
		}

		public override void OnCommand(Point mousePt, CommandID CommandID, Element eSubject, Element eObject)
		{
			switch (CommandID)
			{
				// Resume and Back close without moving any planes, the same as No.
				case CommandID.Resume:
				case CommandID.Back:
					ClosePanel();
					break;
				case CommandID.CofirmYes:
					ReinforceThisBase();
					break;
				case CommandID.ConfirmNo:
					ClosePanel();
					break;

			}
		}


	}
}
