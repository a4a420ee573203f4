/*
 * Shows an error message in a modal box with one Continue button, and closes on Resume, Back or
 * CofirmYes. The constructor only stores the text. Initialize sets margins, width, height and
 * fonts before base.Initialize, then adds the background picture, the text block and the button to
 * _menuBack after it. ClosePanel calls OnMenuOut and then asks the owning screen, if there is one,
 * to close its stacked panel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class ErrorMsg : Menu
    {
        public string SummaryMsg;
        private StaticText SummaryNode;
        private DispButton okButton;

		/// <summary>
		/// The message is copied into the text node only once, in Initialize, so changing
		/// SummaryMsg afterwards does not change what is shown.
		/// </summary>
		public ErrorMsg(WPP app, string errMsg) : base(app)
		{
			SummaryMsg = errMsg;
		}
	
		/// <summary>
		/// Builds the single Continue button with the menu colours and font, sends Resume to this
		/// panel, and adds it to _menuBack.
		/// </summary>
		protected DispButton AddOkButton() 
        {
			DispButton db = new DispButton();
			
			db.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\NewButtonBack");
			db.PictureColor = Color.White;
			db.AlwaysUseNormalColorForPicture = true;

			db.NormalColor = theApp.MenuNormalColor;
			db.HighlightColor = theApp.MenuHighlightColor;
			db.SelectedColor = theApp.MenuSelectedColor;
			db.DisabledColor = theApp.MenuDisabledColor;
			
			db.Font = ButtonFont;
			db.cmdTarget = this;

			db.SubjectElement = null;
			db.ObjectElement = null;

			db.Text = "Continue";
			db.cmdID = WPP.CommandID.Resume;

			// Insets the button by 70 on each side of the button width. With Margin_Side 10 and
			// ButtontWidth 680, x is 80 and the width is 540, at y 280.
			db.DispRect = new Rectangle(Margin_Side+70, 280, ButtontWidth-140, _buttonHeight);

			_menuBack.AddChild(db);
					
			return db;
		}
		
		public override void Initialize()
		{	
			Title = "Error";
			
			MenuFontColor = Color.White;
			
			Margin_Top = 10;
			Margin_Side = 10;
			Margin_Title = 10;
			Margin_Bottom = 15;
			Margin_Button = 5;

			ButtontWidth = 680;
			
			SelfCenterOnScreen(149);
			
			Height = 350;
			
			TitleFont = theApp.PanelHeading;
			
			ButtonFont = theApp.MenuFont;
		
			bModal = true;
	
			// The background picture, text and button below all use _menuBack, so they are set up
			// only after base.Initialize.
			base.Initialize();
					
			_menuBack.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\VictoryPanelBack");
			_menuBack.Alpha = 240;

            SummaryNode = new StaticText();
            SummaryNode.DispRect = new Rectangle(50, 60, 600, 200);
            SummaryNode.Text = SummaryMsg;
            SummaryNode.TextColor = Color.White;
            SummaryNode.Font = theApp.SmallFont;
            SummaryNode.TextAlign = DispNode.Alignment.Left;

            _menuBack.AddChild(SummaryNode);

            // The root node spans the whole screen rect, while the visible panel is _menuBack.
            _rootDispNode.DispRect = theApp.ScreenRect;

			okButton = AddOkButton();
		}

        protected void ClosePanel()
        {
			OnMenuOut();

			if (OwningScreen != null)
			{
				OwningScreen.CloseStackedPanel();
			}
        }

		/// <summary>
		/// Every other command is ignored and is not passed to the base Menu.
		/// </summary>
		public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Elements.Element eSubject, Elements.Element eObject)
		{
			
			switch (CommandID)
			{
                case (WPP.CommandID.Resume):
                case (WPP.CommandID.Back):
                    {
                        ClosePanel();
                        break;
                    }
                // A yes-confirmation closes the box just as Continue does.
                case (WPP.CommandID.CofirmYes):
                    {
                        ClosePanel();
                        break;
                    }
			}
		}
   }
}
