/*
 * Shows the play-by-email menu, with Back, a new game for either side using the scenario in
 * _scenarioToPlay, or loading a saved PBEM game. Loading first asks the app whether the current
 * game should be abandoned. If so, a confirmation panel is shown that leads on to the load panel;
 * otherwise the load panel opens directly. Layout values are set before base.Initialize, and the
 * buttons are added after it and placed in the tab order for mouse and arrow keys.
 */
using System;
using static NORRIREL.WPP;
using NORRIREL.Disp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Elements;
namespace NORRIREL.Engine
{
	// ..............................................................................
	// Sequence is
	// 1. Display this first
	// 2. Player selects a scenario
	// 3. Then display this self again.
	// 4. Then player selects game join or save (allies, japan, join)
	// 
	// A first menu upon entering PBEM mode.  Contains buttons to
	// * start a PBEM game as allies or japan
	// * load a PBEM game
	// .............................................................................
	public class PBEMMenu : Menu
	{
		/// <summary>
		/// Scenario passed to StartNewPBEMGame; null until set from outside the class.
		/// </summary>
		public GameNode _scenarioToPlay;

		DispButton hostAsAlliesButton;
		DispButton hostAsJapanButton;
		DispButton joinButton;
		DispButton backButton;

		public PBEMMenu(WPP game) : base(game)
		{
			_scenarioToPlay = null;
		}

		public override void Initialize()
		{
			Title = "PBEM";
			// A failed load of the title image is caught and leaves TitleImage null, so the menu
			// still builds without it.
			try
			{
				TitleImage = theApp.GameContent.Load<Texture2D>("Content\\Titles\\PBEM");
			}
			catch (Exception)
			{
				TitleImage = null;
			}
			Margin_Top = 10;
			Margin_Side = 30;
			Margin_Title = 10;
			Margin_Bottom = 25;
			Margin_Button = 5;
			ButtontWidth = 380;
			SelfCenterOnScreen(209);  // recalc posn of containing rectangle
			Height = 350;
			TitleFont = theApp.PanelHeading;
			ButtonFont = theApp.MenuFont;
			bModal = true;

			base.Initialize();
			backButton = AddButton("Back", CommandID.Back, null, null);
			hostAsAlliesButton = AddButton("New PBEM as Allied Forces", CommandID.PlayAllies, null, null);
			hostAsJapanButton = AddButton("New PBEM as Imperial Japan", CommandID.PlayJapan, null, null);
			joinButton = AddButton("Load PBEM Game", CommandID.JoinGame, null, null);

			// allow mouse and arrows
			AddButtonToTabOrderList(backButton);
			AddButtonToTabOrderList(hostAsAlliesButton);
			AddButtonToTabOrderList(hostAsJapanButton);
			AddButtonToTabOrderList(joinButton);

			SetCurrentButton(null);
		}

		protected void HandleHostAsAllies()
		{
			OnAltMenuClick(AudioCues.Allies);
			// Closing this menu is requested before the new PBEM game is started.
			TellOwnerToCloseUs();
			theApp.StartNewPBEMGame(sides.Allies, _scenarioToPlay);
		}

		protected void HandleHostAsJapanese()
		{
			OnAltMenuClick(AudioCues.Japanese);
			TellOwnerToCloseUs();
			theApp.StartNewPBEMGame(sides.Japan, _scenarioToPlay);
		}

		protected void AskToAbandonGame(Panel newPanel)
		{
			AbandonGamePanel newPanel2 = new AbandonGamePanel(theApp);
			// The confirmation panel shows the load panel if the player answers yes, and copies
			// this menu's DimBackground setting.
			newPanel2.YesTransitionsToPanel = newPanel; // could be a new menu or showDesciptionPanel
			newPanel2.DimBackground = DimBackground; // Propigate
			newPanel2.Initialize();
			TellOwnerToTransitionTo(newPanel2);
		}
		protected void HandleJoinGame()
		{ 
			OnAltMenuClick(AudioCues.Japanese);

			LoadGamePanel newPanel = new LoadGamePanel(theApp);
			// The load panel is marked for PBEM before either branch uses it.
			newPanel.InitForPBEM = true;
			if (theApp.ShouldAskToAbandon())
			{
				// In this branch the load panel is passed on without Initialize being called here.
				AskToAbandonGame(newPanel);
			}
			else
			{
				// Otherwise the load panel is initialized and this menu transitions straight to
				// it.
				newPanel.Initialize();
				TellOwnerToTransitionTo(newPanel);
			}
		}

		public override void OnCommand(Point mousePt, CommandID CommandID, Element eSubject, Element eObject)
		{
			switch (CommandID)
			{
				case CommandID.PlayAllies:
					HandleHostAsAllies();
					break;
				case CommandID.PlayJapan:
					HandleHostAsJapanese();
					break;
				case CommandID.JoinGame:
					HandleJoinGame();
					break;
				case CommandID.Back:
					OnAltMenuClick(AudioCues.Cancel);
					TellOwnerToCloseUs();
					break;
				// Connect and any other command are ignored.
				case CommandID.Connect:
				default:
					break;
			}
		}
	}
}
