/*
 * Runs a modal options menu whose buttons change sound level, music level, full-screen mode and
 * window size on the application object. Each button carries a command ID, and OnCommand sends it
 * to a handler that changes the setting and then rewrites the matching button label from the new
 * value. Sound and music each cycle off, quiet, full, off. Set Resolution hands control to a
 * separate screen-size menu, and Back closes this one. The label methods read the button fields,
 * so they work only after Initialize has created the buttons.
 */
#region Namespaces

using Microsoft.Xna.Framework;
using NORRIREL.Elements;

#endregion

namespace NORRIREL.Engine
{
	/// <summary>
	/// Summary description for OptionsMenu
	/// </summary>
	public class OptionsMenu : Menu
	{
		private NORRIREL.Disp.DispButton SoundToggleButton;
		private NORRIREL.Disp.DispButton MusicToggleButton;
		private NORRIREL.Disp.DispButton FullScreenToggleButton;
		private NORRIREL.Disp.DispButton SetScreenResolutionButton;
		private NORRIREL.Disp.DispButton backButton;
		public OptionsMenu( WPP game )
			: base( game )
		{
		}

		public override void Initialize()
		{
			Title = "Options";
			TitleImage = theApp.GameContent.Load<Microsoft.Xna.Framework.Graphics.Texture2D>( "Content\\Titles\\Options" );
			//Common Code Start
			Margin_Top = 10;
			Margin_Side = 30;
			Margin_Title = 10;
			Margin_Bottom = 25;
			Margin_Button = 5;
			ButtontWidth = 340;
			SelfCenterOnScreen( 209 );
			Height = 350;
			//Common Code End
			TitleFont = theApp.PanelHeading;
			ButtonFont = theApp.MenuFont;
			bModal = true;
			// Invoke base class initialize method
			base.Initialize();
			// Buttons are created after base.Initialize() and in this order; the tab order list
			// below repeats it.
			backButton = AddButton( "Back", WPP.CommandID.Back, null, null );
			SoundToggleButton = AddButton( "Sound (on)", WPP.CommandID.SoundToggle, null, null );
			MusicToggleButton = AddButton( "Music (on)", WPP.CommandID.MusicToggle, null, null );
			FullScreenToggleButton = AddButton( "Full Screen", WPP.CommandID.FullScreenToggle, null, null );
			SetScreenResolutionButton = AddButton( "Set Resolution", WPP.CommandID.SetScreenSize, null, null );
			AddButtonToTabOrderList( backButton );
			AddButtonToTabOrderList( SoundToggleButton );
			AddButtonToTabOrderList( MusicToggleButton );
			AddButtonToTabOrderList( FullScreenToggleButton );
			AddButtonToTabOrderList( SetScreenResolutionButton );
			// Labels are filled from current settings only now, because the setters read the
			// button fields assigned just above.
			SetSoundButtonText();
			SetMusicButtonText();
			SetFullScreenButtonText();
			SetResolutionButtonText();
			SetCurrentButton( null );
		}
		protected void SetSoundButtonText()
		{
			if ( theApp.IsAudioAvailable )
			{
				SoundToggleButton.Enabled = true;
				// Any level above 0.6 reads as full, any other positive level reads as quiet, and
				// zero or below reads as off.
				if ( theApp.SoundLevel > 0.6f )
				{
					SoundToggleButton.Text = "Sound (full)";
				}
				else if ( theApp.SoundLevel > 0 )
				{
					SoundToggleButton.Text = "Sound (quiet)";
				}
				else
				{
					SoundToggleButton.Text = "Sound (off)";
				}
			}
			else // sound not available on this device
			{
				SoundToggleButton.Text = "(no sound device)";
				SoundToggleButton.Enabled = false;
			}
		}
		protected void SetMusicButtonText()
		{
			if ( theApp.IsAudioAvailable )
			{
				MusicToggleButton.Enabled = true;
				if ( theApp.MusicLevel > 0.6f )
				{
					MusicToggleButton.Text = "Music (full)";
				}
				else if ( theApp.MusicLevel > 0 )
				{
					MusicToggleButton.Text = "Music (quiet)";
				}
				else
				{
					MusicToggleButton.Text = "Music (off)";
				}
			}
			else // sound not available on this device
			{
				MusicToggleButton.Text = "(no sound device)";
				MusicToggleButton.Enabled = false;
			}
		}
		protected void SetFullScreenButtonText()
		{
			if ( theApp.IsFullScreen )
			{
				FullScreenToggleButton.Text = "Run Windowed Mode";
			}
			else
			{
				FullScreenToggleButton.Text = "Run Full Screen Mode";
			}
		}
		/// <summary>
		/// Resolution changes are offered only in windowed mode, and the label shows the current
		/// screen size, for example "Set Size (1024 x 768)".
		/// </summary>
		protected void SetResolutionButtonText()
		{
			if ( theApp.IsFullScreen )
			{
				SetScreenResolutionButton.Enabled = false;
			}
			else
			{
				SetScreenResolutionButton.Enabled = true;
				string stres = theApp.ScreenRect.Width.ToString() + " x " + theApp.ScreenRect.Height.ToString();
				SetScreenResolutionButton.Text = "Set Size (" + stres + ")";
			}
		}
		public override void Resize()
		{
			base.Resize();
			// A resize can change ScreenRect, so the size shown on the button is rebuilt.
			SetResolutionButtonText();
		}
		protected void HandleSoundToggle()
		{
			OnMenuClick();
			// do toggle
			if ( theApp.SoundLevel > 0.51f )
			{
				theApp.SoundLevel = 0;
			}
			else if ( theApp.SoundLevel > 0 )
			{
				theApp.SoundLevel = 1.0f;
			}
			else
			{
				theApp.SoundLevel = 0.5f;
			}
			// change button text
			SetSoundButtonText();
		}
		protected void HandleMusicToggle()
		{
			OnMenuClick();
			// do toggle
			if ( theApp.MusicLevel > 0.51f )
			{
				theApp.MusicLevel = 0;
			}
			else if ( theApp.MusicLevel > 0 )
			{
				theApp.MusicLevel = 1.0f;
			}
			else
			{
				// The same cycle as sound, except that the quiet step is 0.4, which still falls
				// under 0.51, so the next press goes to full.
				theApp.MusicLevel = 0.4f; // keep it quiet
			}
			// change button text
			SetMusicButtonText();
		}
		protected void HandleFullScreenToggle()
		{
			OnMenuClick();
			// do toggle
			theApp.ToggleFullScreen();
			// change button text
			SetFullScreenButtonText();
			// Full-screen state also controls whether the resolution button is enabled, so both
			// labels are refreshed.
			SetResolutionButtonText();
		}
		protected void HandleSetScreenSize()
		{
			SetScreenSizeMenu thesub = new SetScreenSizeMenu( theApp );
			// The submenu takes this menu's background dimming and is initialized before control
			// passes to it.
			thesub.DimBackground = DimBackground;
			thesub.Initialize();
			TellOwnerToTransitionTo( thesub );
		}
		/// <summary>
		/// OnCommand override
		/// </summary>
		/// <param name="mousePt"></param>
		/// <param name="CommandID"></param>
		/// <param name="eSubject"></param>
		/// <param name="eObject"></param>
		public override void OnCommand( Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject )
		{
			switch ( CommandID )
			{
				case WPP.CommandID.SoundToggle:
					HandleSoundToggle();
					return;
				case WPP.CommandID.MusicToggle:
					HandleMusicToggle();
					return;
				case WPP.CommandID.FullScreenToggle:
					HandleFullScreenToggle();
					return;
				case WPP.CommandID.SetScreenSize:
					HandleSetScreenSize();
					return;
				case WPP.CommandID.Back:
					OnMenuOut();
					TellOwnerToCloseUs();
					return;
				default:
					// Unrecognized commands are dropped here rather than passed to the base
					// handler.
					return;
			}
		}
	} //OptionsMenu_C
} //File Brace
