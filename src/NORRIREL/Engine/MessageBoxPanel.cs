/*
 * Shows a titled message panel built on the victory-condition panel layout: the title and message
 * fields feed the summary and overview text, and the Resume button is placed at y 300. A derived
 * panel, for play-by-email saves, adds a Show Folder button next to Resume. That button's
 * ShowFolder command is caught in OnCommand, opens the folder of filePath through the shell, then
 * closes the panel. All other commands go to the base handler.
 */
#region Namespaces

using System.Diagnostics;
using Microsoft.Xna.Framework;
using NORRIREL.Elements;

#endregion

namespace NORRIREL.Engine
{
	/// <summary>
	/// Summary description for MessageBoxPanel
	/// </summary>
	public class MessageBoxPanel : VictoryConditionPanel
	{
		/// <summary>
		/// Returned by Summary(), so it must be set before the panel draws its text.
		/// </summary>
		public string _MsgBoxTitle;
		public string _Message;
		public MessageBoxPanel( WPP app )
			: base( app )
		{
			// Both buttons in AddResumeButton use this y position.
			_resumeButtonYPos = 300;
		}
		/// <summary>
		/// get title text for summary
		/// </summary>
		/// <returns></returns>
		protected override string Summary()
		{
			return _MsgBoxTitle;
		}
		protected override string OverviewText()
		{
			return _Message;
		}

		public override void Initialize()
		{
			// Title and Height are assigned before base.Initialize() so they are already in place
			// when it runs.
			Title = "War Plan Pacific";
			// Invoke base class initialize method
			Height = 350;
			base.Initialize();
		}
	} // MessageBoxPanel

	public class PBEMSaveMsg : MessageBoxPanel
	{
		protected NORRIREL.Disp.DispButton showfileButton;
		public string filePath;
		public PBEMSaveMsg( WPP app )
			: base( app )
		{
		}
		/// <summary>
		/// Lays out two buttons, each ButtontWidth - 140 wide, with three equal gaps across the
		/// width 2 * Margin_Side + ButtontWidth; for example, Margin_Side 30 and ButtontWidth 300
		/// give a width of 360, buttons of 160 and bl = (360 - 320) / 3 = 13 with integer division,
		/// so the buttons sit at x 13 and x 186.
		/// </summary>
		protected override void AddResumeButton()
		{
			// compute width of buttons
			int bloverall = 2 * Margin_Side + ButtontWidth;
			// width taken by the two buttons
			int b_extra = 2 * ( ButtontWidth - 140 );
			int bl = ( bloverall - b_extra ) / 3;
			showfileButton = new NORRIREL.Disp.DispButton();
			showfileButton.DispRect = new Rectangle( bl, _resumeButtonYPos, ButtontWidth - 140, _buttonHeight );
			showfileButton.Text = "Show Folder";
			showfileButton.Picture = theApp.GameContent.Load<Microsoft.Xna.Framework.Graphics.Texture2D>( "Content\\Backgrounds\\NewButtonBack" );
			showfileButton.PictureColor = Microsoft.Xna.Framework.Color.White;
			showfileButton.AlwaysUseNormalColorForPicture = true;
			showfileButton.NormalColor = theApp.MenuNormalColor;
			showfileButton.HighlightColor = theApp.MenuHighlightColor;
			showfileButton.SelectedColor = theApp.MenuSelectedColor;
			showfileButton.DisabledColor = theApp.MenuDisabledColor;
			showfileButton.Font = ButtonFont;
			showfileButton.cmdTarget = this;
			showfileButton.cmdID = WPP.CommandID.ShowFolder;
			showfileButton.SubjectElement = null;
			showfileButton.ObjectElement = null;
			_menuBack.AddChild( showfileButton );
			resumeButton = new NORRIREL.Disp.DispButton();
			// The x position skips the first gap, the Show Folder button and the middle gap.
			resumeButton.DispRect = new Rectangle( 2 * bl + ButtontWidth - 140, _resumeButtonYPos, ButtontWidth - 140, _buttonHeight );
			resumeButton.Text = "Resume";
			resumeButton.Picture = theApp.GameContent.Load<Microsoft.Xna.Framework.Graphics.Texture2D>( "Content\\Backgrounds\\NewButtonBack" );
			resumeButton.PictureColor = Microsoft.Xna.Framework.Color.White;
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
			_menuBack.AddChild( resumeButton );
		}
		protected void HandleShowFolder()
		{
			// The field is overwritten with its directory, so after this call it holds the folder
			// rather than the file path.
			filePath = System.IO.Path.GetDirectoryName( filePath );
			Process explorer = new Process();
			explorer.StartInfo.FileName = filePath;
			// Shell execution lets a folder path open in its default handler rather than being run
			// as a program.
			explorer.StartInfo.UseShellExecute = true;
			explorer.Start();

			OnMenuOut();
			HandleClose();
		}
		/// <summary>
		/// OnCommand
		/// </summary>
		/// <param name="mousePt"></param>
		/// <param name="CommandID"></param>
		/// <param name="eSubject"></param>
		/// <param name="eObject"></param>
		public override void OnCommand( Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject )
		{
			//Open PBEMSaveDirectory
			switch ( CommandID )
			{
				case WPP.CommandID.ShowFolder:
					HandleShowFolder();
					return;
				default:
					base.OnCommand( mousePt, CommandID, eSubject, eObject );
					return;
			}
		}
	} //PBEMSaveMsg
} //File Brace
