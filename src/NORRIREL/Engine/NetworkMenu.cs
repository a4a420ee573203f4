/*
 * Shows the network-play menu, whose buttons start a hosted network game for one side, open the
 * join panel, or close the menu. A hosted game uses the scenario held in _scenarioToPlay.
 * Initialize sets the layout values before base.Initialize and adds the buttons after it. It then
 * puts the buttons in the tab order so both the mouse and the arrow keys reach them.
 */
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
	// 4. Player selects game join or save (allies, japan, join)
	// 
	// A first menu upon entering network mode.  Contains buttons to
	// * host or join a network game
	// .............................................................................
	public class NetworkMenu : Menu
	{
		/// <summary>
		/// Scenario passed to StartNewNetworkGame; it starts null and is set from outside the
		/// class, as the step list above describes.
		/// </summary>
		public GameNode _scenarioToPlay;

		DispButton hostAsAlliesButton;
		DispButton hostAsJapanButton;
		DispButton joinButton;
		DispButton backButton;

		public NetworkMenu(WPP game) : base(game)
		{
			_scenarioToPlay = null;
		}

		public override void Initialize()
		{
			Title = "Network Play";
			TitleImage = theApp.GameContent.Load<Texture2D>("Content\\Titles\\NetworkPlay");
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
			hostAsAlliesButton = AddButton("Host Game as Allied Forces", CommandID.PlayAllies, null, null);
			hostAsJapanButton = AddButton("Host Game as Imperial Japan", CommandID.PlayJapan, null, null);
			joinButton = AddButton("Join Game", CommandID.JoinGame, null, null);

			// allow mouse and arrows
			AddButtonToTabOrderList(backButton);
			// Tab order follows the order the buttons were added, starting at Back.
			AddButtonToTabOrderList(hostAsAlliesButton);
			AddButtonToTabOrderList(hostAsJapanButton);
			AddButtonToTabOrderList(joinButton);

			SetCurrentButton(null);
		}

		protected void HandleHostAsAllies()
		{
			OnAltMenuClick(AudioCues.Allies);
			// The menu asks its owner to close it before the game starts.
			TellOwnerToCloseUs();
			theApp.StartNewNetworkGame(sides.Allies, _scenarioToPlay);
		}

		protected void HandleHostAsJapanese()
		{
			OnAltMenuClick(AudioCues.Japanese);
			TellOwnerToCloseUs();
			theApp.StartNewNetworkGame(sides.Japan, _scenarioToPlay);
		}

		protected void HandleJoinGame()
		{
			OnAltMenuClick(AudioCues.Japanese);
			// The join panel is initialized here before being handed over; the owner transitions
			// to it instead of simply closing this menu.
			JoinNetworkGame newPanel = new JoinNetworkGame(theApp);
			newPanel.Initialize();
			TellOwnerToTransitionTo(newPanel);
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
