/*
 * Shows a summary of one BattleReport as a clickable button: the location name, the turn's date,
 * the victor's flag, a captured sticker, one ship-type icon per side and a transport icon for
 * invasions. The constructor lays out each child node at fixed offsets and hides the button.
 * Assigning Battle stores the report, makes it the SubjectElement and calls RefreshDisplay, which
 * sets each node's text, picture and visibility from the report. HitTest answers for the whole
 * button, so its children never take clicks themselves.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
	public class BattleButton : DispButton
	{
		public BattleReport _battle			= null;
		DispNode _LocationNode;
		DispNode _DateNode;
		DispNode _VictoryFlag;
		DispNode _IJNShips;
		DispNode _AlliedShips;
		DispNode _IJNTransports;
		DispNode _AlliedTransports;
		DispNode _capturedSticker;
		WPP theApp;

		public BattleButton(WPP app)
		{
			// Stays hidden until RefreshDisplay runs with a report.
			IsVisible = false;
			// theApp must be set before the child nodes below are built, since their fonts and
			// textures come from it.
			theApp = app;
			TextColor = Color.White;
			_selectedColor = Color.White;
			_highlightColor = Color.Yellow;
			_normalColor = Color.GhostWhite;
			_disabledColor = Color.Gray;
			_VictoryFlag = new DispNode();
			_VictoryFlag.TextColor = _normalColor;
			_VictoryFlag.PictureColor = Color.White;
			_VictoryFlag.DispRect = new Rectangle(200,20,69,45);
			_VictoryFlag.Font = this.theApp.NormalFont;
			_VictoryFlag.TextAlign = DispNode.Alignment.Center;
			this.AddChild(_VictoryFlag);

			_capturedSticker = new DispNode();
			_capturedSticker.TextColor = Color.White;
			_capturedSticker.Alpha = 192;
			// Hidden until a report with a successful invasion is shown.
			_capturedSticker.IsVisible = false;
			_capturedSticker.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\Captured");
			_capturedSticker.DispRect = new Rectangle(50, 10, 100, 22);
			this.AddChild(_capturedSticker);

			_LocationNode = new DispNode();
            _LocationNode.TextColor = _normalColor;
            _LocationNode.DispRect = new Rectangle(5, 0, 190, 60);
            _LocationNode.Font = this.theApp.MenuFont;
			_LocationNode.TextAlign = DispNode.Alignment.Center;
			this.AddChild(_LocationNode);

			_DateNode = new DispNode();
			_DateNode.TextColor = _normalColor;
			_DateNode.DispRect = new Rectangle(45, 40, 110, 30);
			_DateNode.Font = this.theApp.NormalFont;
			_DateNode.TextAlign = DispNode.Alignment.Center;
			this.AddChild(_DateNode);

			_IJNShips = new DispNode();
			_IJNShips.TextColor = _normalColor;
			_IJNShips.PictureColor = Color.White;
			_IJNShips.DispRect = new Rectangle(0, 40, 45, 17);
			_IJNShips.Font = this.theApp.NormalFont;
			_IJNShips.TextAlign = DispNode.Alignment.Center;
			// Ship icons get their picture only in RefreshDisplay, so they start hidden.
			_IJNShips.IsVisible = false;
			this.AddChild(_IJNShips);

			_AlliedShips = new DispNode();
			_AlliedShips.TextColor = _normalColor;
			_AlliedShips.PictureColor = Color.White;
			_AlliedShips.DispRect = new Rectangle(153, 40, 45, 17);
			_AlliedShips.Font = this.theApp.NormalFont;
			_AlliedShips.TextAlign = DispNode.Alignment.Center;
			_AlliedShips.IsVisible = false;
			this.AddChild(_AlliedShips);

			_IJNTransports = new DispNode();
			_IJNTransports.TextColor = _normalColor;
			_IJNTransports.PictureColor = Color.White;
			_IJNTransports.DispRect = new Rectangle(5, 55, 45, 17);
			_IJNTransports.Font = this.theApp.NormalFont;
			_IJNTransports.TextAlign = DispNode.Alignment.Center;
			_IJNTransports.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNTT");
			_IJNTransports.IsVisible = false;
			this.AddChild(_IJNTransports);

			_AlliedTransports = new DispNode();
			_AlliedTransports.TextColor = _normalColor;
			_AlliedTransports.PictureColor = Color.White;
			_AlliedTransports.DispRect = new Rectangle(150, 55, 45, 17);
			_AlliedTransports.Font = this.theApp.NormalFont;
			_AlliedTransports.TextAlign = DispNode.Alignment.Center;
			_AlliedTransports.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNTT");
			_AlliedTransports.IsVisible = false;
			this.AddChild(_AlliedTransports);
		}

		public void RefreshDisplay()
		{
			if (_battle != null)
			{
				_LocationNode.Text = _battle._loc.name;
				// The date text comes from the active game, formatted from the report's turn
				// number.
				_DateNode.Text = theApp.ActiveGame.DateDisplay(_battle._turn);

				// Any victor other than Allies or Japan leaves no flag.
				switch (_battle._victor)
				{
					case sides.Allies:
						_VictoryFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\USNControlFlag");
						_VictoryFlag.IsVisible = true;
						break;
					case sides.Japan:
						_VictoryFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNControlFlag");
						_VictoryFlag.IsVisible = true;
						break;
					default:
						_VictoryFlag.IsVisible = false;
						break;
				}

				if (_battle._InvasionSuccessful)
				{
					_capturedSticker.IsVisible = true;
				}
				else
				{
					_capturedSticker.IsVisible = false;
				}

				#region Ship Type Display
				// Only one icon per side is shown, chosen in the order CV, then BB, then CA; a
				// report with both BB and CA flags set shows the BB icon.
				if (_battle.bIJNCV)
				{
					_IJNShips.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNCV");
					_IJNShips.IsVisible = true;
				}
				else if (_battle.bIJNBB)
				{
					_IJNShips.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNBB");
					_IJNShips.IsVisible = true;
				}
				else if (_battle.bIJNCA)
				{
					_IJNShips.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNCA");
					_IJNShips.IsVisible = true;
				}
				else { _IJNShips.IsVisible = false; }

				if (_battle.bAlliedCV)
				{
					_AlliedShips.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNCV");
					_AlliedShips.IsVisible = true;
				}
				else if (_battle.bAlliedBB)
				{
					_AlliedShips.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNBB");
					_AlliedShips.IsVisible = true;
				}
				else if (_battle.bAlliedCA)
				{
					_AlliedShips.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNCA");
					_AlliedShips.IsVisible = true;
				}
				else { _AlliedShips.IsVisible = false; }
				#endregion

				// Both transport icons are reset first so an icon from a previously shown report
				// cannot remain; for an Invade mission the IJN flag is checked before the Allied
				// one, so at most one transport icon shows.
				_IJNTransports.IsVisible = false;
				_AlliedTransports.IsVisible = false;
				if (_battle._mission == ShipGroup.MissionType.Invade)
				{
					if (_battle.bIJNInvasion)
					{
						_IJNTransports.IsVisible = true;
					}
					else if (_battle.bAlliedInvasion)
					{
						_AlliedTransports.IsVisible = true;
					}
				}

				this.IsVisible = true;
			}
			else
			{
				// With no report the button is hidden, which also makes HitTest ignore it.
				this.IsVisible = false;
			}
		}

		public override DispNode HitTest(Point pt, DispNode ignoreNode)
		{
			// Returns the button itself rather than any child, and only when it is visible, is not
			// the node to skip and contains the point within its screen rectangle; otherwise null.
			if (this.IsVisible && ignoreNode != this && _screenRect.Contains(pt))
			{
				return this;
			}
			return null;
		}

		/// <summary>
		/// Setting null hides the button through RefreshDisplay.
		/// </summary>
		public BattleReport Battle
		{
			set
			{
				_battle = value;
				SubjectElement = _battle;
				RefreshDisplay();
			}
			get { return _battle; }
		}
	}
}
