/*
 * Shows a modal help panel that explains what a base's size means, with a fixed message and one
 * Continue button. Initialize fills in the message and layout values and runs base.Initialize. It
 * then adds the text box and the button to the menu back. The button sends Resume, and Resume,
 * Back and CofirmYes all close the panel through ClosePanel.
 */
using static NORRIREL.WPP;
using NORRIREL.Elements;
using NORRIREL.Disp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
namespace NORRIREL.Engine
{
	// A modal menu that explains what the size of a base means
	// --------------------------------------------------------------------------
	public class PortSizeDesc : Menu
	{
		LocationPanel _locPanel;
		private DispButton okButton;

		public string SummaryMsg;
		private StaticText SummaryNode;

		public PortSizeDesc(WPP app, LocationPanel locPanel) : base(app)
		{
			_locPanel = locPanel;
		}

		protected DispButton AddOkButton()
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
			button.Text = "Continue";
			button.cmdID = CommandID.Resume;
			// The button sits at y 280, below the text box that starts at y 60 and is 200 high,
			// within the panel height of 350.
			button.DispRect = new Rectangle(Margin_Side + 70, 280, ButtontWidth - 140, _buttonHeight);
			_menuBack.AddChild(button);
			return button;
		}

		protected void SetSummaryMsg()
		{
			// Each pair of \r\n sequences puts a blank line between the three paragraphs.
			SummaryMsg = "The size of a base determines what type of ships may base there, and what their Combat Efficiency will be when sent on missions.\r\n\r\nCVs, BBs and BCs may only base at Major ports, or the four Home Ports (Home Islands, West Coast, Brisbane, and Cyelon).  Smaller ships may base at any functional port for their side.\r\n\r\nThe larger the base size, the higher the Combat Efficiency of ships based there."; 
		}

		public override void Initialize()
		{
			Title = "Base Size";
			MenuFontColor = Color.White;
			// The message is fixed text and does not depend on the location.
			SetSummaryMsg();

			Margin_Top = 10;
			Margin_Side = 10;
			Margin_Title = 10;
			Margin_Bottom = 15;
			Margin_Button = 5;
			ButtontWidth = 580;
			SelfCenterOnScreen(149); // recalc posn of containing rectangle
			Height = 350;
			TitleFont = theApp.PanelHeading;
			ButtonFont = theApp.MenuFont;
			bModal = true;


			base.Initialize();

			_menuBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
			_menuBack.Alpha = 240;

			SummaryNode = new StaticText();
			// The box is 200 high, which leaves room for the three paragraphs above the Continue
			// button.
			SummaryNode.DispRect = new Rectangle(50, 60, 500, 200);
			SummaryNode.Text = SummaryMsg;
			SummaryNode.TextColor = Color.White;
			SummaryNode.Font = theApp.SmallFont;
			_menuBack.AddChild(SummaryNode);
			_rootDispNode.DispRect = theApp.ScreenRect;
			okButton = AddOkButton();
		}

		protected void ClosePanel()
		{
			OnMenuOut();
			OwningScreen = null;
		}

		public override void OnCommand(Point mousePt, CommandID CommandID, Element eSubject, Element eObject)
		{
			switch (CommandID)
			{
				// Every handled command only closes the panel; no game state changes here.
				case CommandID.Resume:
				case CommandID.Back:
					ClosePanel();
					break;
				case CommandID.CofirmYes:
					ClosePanel();
					break;
			}
		}


	}
}
