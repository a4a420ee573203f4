using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public class CreditsScreen : Panel
    {
        /// <summary>
        /// Full-screen backdrop that owns the title, text panel, Close button and footer nodes;
        /// Initialize creates it once, CreateButton adds to it, and SetImageSrcRect crops its
        /// picture, so it must exist before either of those runs.
        /// </summary>
        DispNode _panelBack;

        /// <summary>
        /// Centred heading row at the top of the text panel; CreditsText5 is a second heading built
        /// the same way.
        /// </summary>
        DispNode CreditsText1 = null;

        /// <summary>
        /// In each numbered group the "a" nodes are right-aligned labels in the left column and the
        /// "b" nodes are left-aligned names in the right column; a trailing digit stacks extra rows
        /// 20 pixels apart.
        /// </summary>
        DispNode CreditsLine2a = null;
        DispNode CreditsLine2b = null;

        DispNode CreditsLine3a = null;
        DispNode CreditsLine3b1 = null;
        DispNode CreditsLine3b2 = null;
        DispNode CreditsLine3b3 = null;
        DispNode CreditsLine3b4 = null;

        DispNode CreditsLine4a = null;
        DispNode CreditsLine4b = null;

        DispNode CreditsText5 = null;

        DispNode CreditsLine6a = null;
        DispNode CreditsLine6b = null;

        DispNode CreditsLine7a = null;
        DispNode CreditsLine7b = null;

        /// <summary>
        /// Group 8 uses two label rows and two name rows, so the a1/a2 and b1/b2 pairs sit side by
        /// side.
        /// </summary>
        DispNode CreditsLine8a1 = null;
        DispNode CreditsLine8a2 = null;
        DispNode CreditsLine8b1 = null;
        DispNode CreditsLine8b2 = null;

        /// <summary>
        /// Group 9 has two label rows but a single name node, which is placed halfway between them.
        /// </summary>
        DispNode CreditsLine9a1 = null;
        DispNode CreditsLine9a2 = null;
        DispNode CreditsLine9b = null;

        DispNode CreditsLine10a = null;
        DispNode CreditsLine10b = null;

        DispNode CreditsLine11a = null;
        DispNode CreditsLine11b = null;

        /// <summary>
        /// Group 12 is one centred heading followed by ten names laid out in two columns of five
        /// rows.
        /// </summary>
        DispNode CreditsLine12a = null;
        DispNode CreditsLine12b1 = null;
        DispNode CreditsLine12b2 = null;
        DispNode CreditsLine12b3 = null;
        DispNode CreditsLine12b4 = null;
        DispNode CreditsLine12b5 = null;
        DispNode CreditsLine12b6 = null;
        DispNode CreditsLine12b7 = null;
        DispNode CreditsLine12b8 = null;
        DispNode CreditsLine12b9 = null;
        DispNode CreditsLine12b10 = null;

        DispButton _closeButton;

        /// <summary>
        /// Initialize reads TitleFont for the title and text panel, so it has to be assigned before
        /// Initialize runs for the value to take effect.
        /// </summary>
        public SpriteFont TitleFont;
        public SpriteFont SubtitleFont;
        public SpriteFont InfoFont;

        protected Texture2D _splashBackground;

        /// <summary>
        /// Initialize creates this node on every call; Resize only moves it if it is non-null.
        /// </summary>
        protected DispNode TitleText = null;
        private DispNode CopyrightText = null;
        private DispNode VersionText = null;

        /// <summary>
        /// Translucent panel (alpha 220) that is the parent of every credit node; the Close
        /// button's vertical position is computed from its bottom edge.
        /// </summary>
        DispNode TextBackground = null;

        DispNode CreditsTitle = null;

        /// <summary>
        /// Column width used by every line helper: a half column is 580 / 2 − 10 = 280 pixels, the
        /// left column starts at xPos (5) and the right one at 580 / 2 + 20 = 310, so the right
        /// column ends at 590, inside the 600-pixel-wide panel.
        /// </summary>
        int _width = 580;

        /// <summary>
        /// Only passes the game object to Panel; all nodes are built later in Initialize.
        /// </summary>
        public CreditsScreen(WPP game)
            : base(game)
        {
        }

        /// <summary>
        /// Builds a menu-styled button with the shared button background and theApp's menu colours
        /// and font; setting cmdTarget to this sends its cmdID back to this panel's OnCommand with
        /// null subject and object elements, and the button is added to _panelBack.
        /// </summary>
        private DispButton CreateButton(string text, Rectangle rect, WPP.CommandID cmdID)
        {
            DispButton dispButton = new DispButton();

            dispButton.DispRect = rect;

            dispButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            dispButton.PictureColor = Color.White;
            dispButton.AlwaysUseNormalColorForPicture = true;
            dispButton.Text = text;
            dispButton.NormalColor = theApp.MenuNormalColor;
            dispButton.HighlightColor = theApp.MenuHighlightColor;
            dispButton.SelectedColor = theApp.MenuSelectedColor;
            dispButton.DisabledColor = theApp.MenuDisabledColor;
            dispButton.Font = theApp.MenuFont;
            dispButton.cmdTarget = this;
            dispButton.cmdID = cmdID;
            dispButton.SubjectElement = null;
            dispButton.ObjectElement = null;
            _panelBack.AddChild(dispButton);
            return dispButton;
        }

        /// <summary>
        /// Creates the heading node on the first call only, then sets a full-width (580 by 25)
        /// centred rectangle, loads the subtitle font through the content manager and sets the
        /// text.
        /// </summary>
        private void CreateLine1(int xPos, int yPos)
        {
            if (CreditsText1 == null)
            {
                CreditsText1 = new DispNode();
                CreditsText1.Text = "";

                TextBackground.AddChild(CreditsText1);
            }
            CreditsText1.DispRect = new Rectangle(xPos, yPos, _width, (int)25);
            CreditsText1.Font = theApp.GameContent.Load<SpriteFont>("Content\\Fonts\\SubtitleFont");
            CreditsText1.TextAlign = DispNode.Alignment.Center;
            CreditsText1.TextColor = Color.White;
            CreditsText1.Text = "Harbor Light Softworks";
        }

        /// <summary>
        /// Single label/name pair; only the label uses xPos, while the name's x is fixed at 580 / 2
        /// + 20 = 310 whatever xPos is passed.
        /// </summary>
        private void CreateLine2(int xPos, int yPos)
        {
            if (CreditsLine2a == null)
            {
                CreditsLine2a = new DispNode();
                CreditsLine2b = new DispNode();

                TextBackground.AddChild(CreditsLine2a);
                TextBackground.AddChild(CreditsLine2b);
            }
            CreditsLine2a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine2a.Font = theApp.SmallFont;
            CreditsLine2a.TextAlign = DispNode.Alignment.Right;
            CreditsLine2a.TextColor = Color.White;
            CreditsLine2a.Text = "Game Design:";

            CreditsLine2b.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, (int)20);
            CreditsLine2b.Font = theApp.SmallFont;
            CreditsLine2b.TextAlign = DispNode.Alignment.Left;
            CreditsLine2b.TextColor = Color.White;
            CreditsLine2b.Text = "Alan Porter";

        }

        /// <summary>
        /// One label beside four names stacked at yPos, +20, +40 and +60, so the group is 80 pixels
        /// tall; called at y 60, it ends at 140, before the next group at 150.
        /// </summary>
        private void CreateLine3(int xPos, int yPos)
        {
            if (CreditsLine3a == null)
            {
                CreditsLine3a = new DispNode();
                CreditsLine3b1 = new DispNode();
                CreditsLine3b2 = new DispNode();
                CreditsLine3b3 = new DispNode();
                CreditsLine3b4 = new DispNode();

                TextBackground.AddChild(CreditsLine3a);
                TextBackground.AddChild(CreditsLine3b1);
                TextBackground.AddChild(CreditsLine3b2);
                TextBackground.AddChild(CreditsLine3b3);
                TextBackground.AddChild(CreditsLine3b4);
            }
            CreditsLine3a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine3a.Font = theApp.SmallFont;
            CreditsLine3a.TextAlign = DispNode.Alignment.Right;
            CreditsLine3a.TextColor = Color.White;
            CreditsLine3a.Text = "Art:";

            CreditsLine3b1.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, 20);
            CreditsLine3b1.Font = theApp.SmallFont;
            CreditsLine3b1.TextAlign = DispNode.Alignment.Left;
            CreditsLine3b1.TextColor = Color.White;
            CreditsLine3b1.Text = "Daniel Hughes";

            CreditsLine3b2.DispRect = new Rectangle(_width / 2 + 20, yPos + 20, _width / 2 - 10, 20);
            CreditsLine3b2.Font = theApp.SmallFont;
            CreditsLine3b2.TextAlign = DispNode.Alignment.Left;
            CreditsLine3b2.TextColor = Color.White;
            CreditsLine3b2.Text = "Victor Lane";

            CreditsLine3b3.DispRect = new Rectangle(_width / 2 + 20, yPos + 40, _width / 2 - 10, 20);
            CreditsLine3b3.Font = theApp.SmallFont;
            CreditsLine3b3.TextAlign = DispNode.Alignment.Left;
            CreditsLine3b3.TextColor = Color.White;
            CreditsLine3b3.Text = "Peter Walsh";

            CreditsLine3b4.DispRect = new Rectangle(_width / 2 + 20, yPos + 60, _width / 2 - 10, 20);
            CreditsLine3b4.Font = theApp.SmallFont;
            CreditsLine3b4.TextAlign = DispNode.Alignment.Left;
            CreditsLine3b4.TextColor = Color.White;
            CreditsLine3b4.Text = "Owen Fletcher";
        }

        /// <summary>
        /// Single label/name pair laid out the same way as CreateLine2.
        /// </summary>
        private void CreateLine4(int xPos, int yPos)
        {
            if (CreditsLine4a == null)
            {
                CreditsLine4a = new DispNode();
                CreditsLine4b = new DispNode();

                TextBackground.AddChild(CreditsLine4a);
                TextBackground.AddChild(CreditsLine4b);
            }
            CreditsLine4a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine4a.Font = theApp.SmallFont;
            CreditsLine4a.TextAlign = DispNode.Alignment.Right;
            CreditsLine4a.TextColor = Color.White;
            CreditsLine4a.Text = "Music:";

            CreditsLine4b.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, 20);
            CreditsLine4b.Font = theApp.SmallFont;
            CreditsLine4b.TextAlign = DispNode.Alignment.Left;
            CreditsLine4b.TextColor = Color.White;
            CreditsLine4b.Text = "Simon Doyle";
        }

        /// <summary>
        /// Second centred heading, built like CreateLine1 and drawn with the same subtitle font.
        /// </summary>
        private void CreateLine5(int xPos, int yPos)
        {
            if (CreditsText5 == null)
            {
                CreditsText5 = new DispNode();
                CreditsText5.Text = "";

                TextBackground.AddChild(CreditsText5);
            }
            CreditsText5.DispRect = new Rectangle(xPos, yPos, _width, (int)25);
            CreditsText5.Font = theApp.GameContent.Load<SpriteFont>("Content\\Fonts\\SubtitleFont");
            CreditsText5.TextAlign = DispNode.Alignment.Center;
            CreditsText5.TextColor = Color.White;
            CreditsText5.Text = "Ironclad Publishing Company";
        }

        /// <summary>
        /// Single label/name pair; the right-hand name node is again at a fixed x of 310.
        /// </summary>
        private void CreateLine6(int xPos, int yPos)
        {
            if (CreditsLine6a == null)
            {
                CreditsLine6a = new DispNode();
                CreditsLine6b = new DispNode();

                TextBackground.AddChild(CreditsLine6a);
                TextBackground.AddChild(CreditsLine6b);
            }
            CreditsLine6a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine6a.Font = theApp.SmallFont;
            CreditsLine6a.TextAlign = DispNode.Alignment.Right;
            CreditsLine6a.TextColor = Color.White;
            CreditsLine6a.Text = "Publisher:";

            CreditsLine6b.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, 20);
            CreditsLine6b.Font = theApp.SmallFont;
            CreditsLine6b.TextAlign = DispNode.Alignment.Left;
            CreditsLine6b.TextColor = Color.White;
            CreditsLine6b.Text = "Robert K. Ellis";

        }

        /// <summary>
        /// Single label/name pair with the same geometry as CreateLine6.
        /// </summary>
        private void CreateLine7(int xPos, int yPos)
        {
            if (CreditsLine7a == null)
            {
                CreditsLine7a = new DispNode();
                CreditsLine7b = new DispNode();

                TextBackground.AddChild(CreditsLine7a);
                TextBackground.AddChild(CreditsLine7b);
            }
            CreditsLine7a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine7a.Font = theApp.SmallFont;
            CreditsLine7a.TextAlign = DispNode.Alignment.Right;
            CreditsLine7a.TextColor = Color.White;
            CreditsLine7a.Text = "Marketing:";

            CreditsLine7b.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, (int)20);
            CreditsLine7b.Font = theApp.SmallFont;
            CreditsLine7b.TextAlign = DispNode.Alignment.Left;
            CreditsLine7b.TextColor = Color.White;
            CreditsLine7b.Text = "Robert K. Ellis";

        }

        /// <summary>
        /// Two-row label beside a two-row name: both columns use yPos and yPos + 20, so the group
        /// needs 40 pixels of height.
        /// </summary>
        private void CreateLine8(int xPos, int yPos)
        {
            if (CreditsLine8a1 == null)
            {
                CreditsLine8a1 = new DispNode();
                CreditsLine8a2 = new DispNode();
                CreditsLine8b1 = new DispNode();
                CreditsLine8b2 = new DispNode();

                TextBackground.AddChild(CreditsLine8a1);
                TextBackground.AddChild(CreditsLine8a2);
                TextBackground.AddChild(CreditsLine8b1);
                TextBackground.AddChild(CreditsLine8b2);
            }
            CreditsLine8a1.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine8a1.Font = theApp.SmallFont;
            CreditsLine8a1.TextAlign = DispNode.Alignment.Right;
            CreditsLine8a1.TextColor = Color.White;
            CreditsLine8a1.Text = "Community Relations and";

            CreditsLine8a2.DispRect = new Rectangle(xPos, yPos + 20, _width / 2 - 10, (int)20);
            CreditsLine8a2.Font = theApp.SmallFont;
            CreditsLine8a2.TextAlign = DispNode.Alignment.Right;
            CreditsLine8a2.TextColor = Color.White;
            CreditsLine8a2.Text = "Beta Test Coordination:";

            CreditsLine8b1.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, 20);
            CreditsLine8b1.Font = theApp.SmallFont;
            CreditsLine8b1.TextAlign = DispNode.Alignment.Left;
            CreditsLine8b1.TextColor = Color.White;
            CreditsLine8b1.Text = "Laura Ellis and";

            CreditsLine8b2.DispRect = new Rectangle(_width / 2 + 20, yPos + 20, _width / 2 - 10, 20);
            CreditsLine8b2.Font = theApp.SmallFont;
            CreditsLine8b2.TextAlign = DispNode.Alignment.Left;
            CreditsLine8b2.TextColor = Color.White;
            CreditsLine8b2.Text = "Karen Moss";

        }

        /// <summary>
        /// The label wraps onto two rows at yPos and yPos + 20, while the single name sits at yPos
        /// + 10 so that it lines up between them.
        /// </summary>
        private void CreateLine9(int xPos, int yPos)
        {
            if (CreditsLine9a1 == null)
            {
                CreditsLine9a1 = new DispNode();
                CreditsLine9a2 = new DispNode();
                CreditsLine9b = new DispNode();

                TextBackground.AddChild(CreditsLine9a1);
                TextBackground.AddChild(CreditsLine9a2);
                TextBackground.AddChild(CreditsLine9b);
            }
            CreditsLine9a1.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine9a1.Font = theApp.SmallFont;
            CreditsLine9a1.TextAlign = DispNode.Alignment.Right;
            CreditsLine9a1.TextColor = Color.White;
            CreditsLine9a1.Text = "Customer Support and";

            CreditsLine9a2.DispRect = new Rectangle(xPos, yPos + 20, _width / 2 - 10, (int)20);
            CreditsLine9a2.Font = theApp.SmallFont;
            CreditsLine9a2.TextAlign = DispNode.Alignment.Right;
            CreditsLine9a2.TextColor = Color.White;
            CreditsLine9a2.Text = "Product Coordination:";


            CreditsLine9b.DispRect = new Rectangle(_width / 2 + 20, yPos +10, _width / 2 - 10, 20);
            CreditsLine9b.Font = theApp.SmallFont;
            CreditsLine9b.TextAlign = DispNode.Alignment.Left;
            CreditsLine9b.TextColor = Color.White;
            CreditsLine9b.Text = "Laura Ellis";
        }

        /// <summary>
        /// Single label/name pair.
        /// </summary>
        private void CreateLine10(int xPos, int yPos)
        {
            if (CreditsLine10a == null)
            {
                CreditsLine10a = new DispNode();
                CreditsLine10b = new DispNode();

                TextBackground.AddChild(CreditsLine10a);
                TextBackground.AddChild(CreditsLine10b);
            }
            CreditsLine10a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine10a.Font = theApp.SmallFont;
            CreditsLine10a.TextAlign = DispNode.Alignment.Right;
            CreditsLine10a.TextColor = Color.White;
            CreditsLine10a.Text = "Press Relations:";

            CreditsLine10b.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, (int)20);
            CreditsLine10b.Font = theApp.SmallFont;
            CreditsLine10b.TextAlign = DispNode.Alignment.Left;
            CreditsLine10b.TextColor = Color.White;
            CreditsLine10b.Text = "Brian Shaw";
        }
        /// <summary>
        /// Single label/name pair.
        /// </summary>
        private void CreateLine11(int xPos, int yPos)
        {
            if (CreditsLine11a == null)
            {
                CreditsLine11a = new DispNode();
                CreditsLine11b = new DispNode();

                TextBackground.AddChild(CreditsLine11a);
                TextBackground.AddChild(CreditsLine11b);
            }
            CreditsLine11a.DispRect = new Rectangle(xPos, yPos, _width / 2 - 10, (int)20);
            CreditsLine11a.Font = theApp.SmallFont;
            CreditsLine11a.TextAlign = DispNode.Alignment.Right;
            CreditsLine11a.TextColor = Color.White;
            CreditsLine11a.Text = "Lead Tester:";

            CreditsLine11b.DispRect = new Rectangle(_width / 2 + 20, yPos, _width / 2 - 10, (int)20);
            CreditsLine11b.Font = theApp.SmallFont;
            CreditsLine11b.TextAlign = DispNode.Alignment.Left;
            CreditsLine11b.TextColor = Color.White;
            CreditsLine11b.Text = "Paul Reed (Ranger)";

            
        }

        /// <summary>
        /// The heading spans 580 − 20 = 560 pixels and is centred; the names then alternate between
        /// the left column at xPos and the right column at 310, on rows yPos + 20 through yPos +
        /// 100, so the group is 120 pixels tall (from 425 to 545 when called from Initialize).
        /// </summary>
        private void CreateLine12(int xPos, int yPos)
        {
            if (CreditsLine12a == null)
            {
                CreditsLine12a = new DispNode();
                CreditsLine12b1 = new DispNode();
                CreditsLine12b2 = new DispNode();
                CreditsLine12b3 = new DispNode();
                CreditsLine12b4 = new DispNode();
                CreditsLine12b5 = new DispNode();
                CreditsLine12b6 = new DispNode();
                CreditsLine12b7 = new DispNode();
                CreditsLine12b8 = new DispNode();
                CreditsLine12b9 = new DispNode();
                CreditsLine12b10 = new DispNode();

                TextBackground.AddChild(CreditsLine12a);
                TextBackground.AddChild(CreditsLine12b1);
                TextBackground.AddChild(CreditsLine12b2);
                TextBackground.AddChild(CreditsLine12b3);
                TextBackground.AddChild(CreditsLine12b4);
                TextBackground.AddChild(CreditsLine12b5);
                TextBackground.AddChild(CreditsLine12b6);
                TextBackground.AddChild(CreditsLine12b7);
                TextBackground.AddChild(CreditsLine12b8);
                TextBackground.AddChild(CreditsLine12b9);
                TextBackground.AddChild(CreditsLine12b10);
            }
            CreditsLine12a.DispRect = new Rectangle(xPos, yPos, _width - 20, (int)20);
            CreditsLine12a.Font = theApp.SmallFont;
            CreditsLine12a.TextAlign = DispNode.Alignment.Center;
            CreditsLine12a.TextColor = Color.White;
            CreditsLine12a.Text = "Beta Testers:";


            CreditsLine12b1.DispRect = new Rectangle(xPos, yPos + 20, _width / 2 - 10, 20);
            CreditsLine12b1.Font = theApp.SmallFont;
            CreditsLine12b1.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b1.TextColor = Color.White;
            CreditsLine12b1.Text = "Henry Cole";

            CreditsLine12b2.DispRect = new Rectangle(_width / 2 + 20, yPos + 20, _width / 2 - 10, 20);
            CreditsLine12b2.Font = theApp.SmallFont;
            CreditsLine12b2.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b2.TextColor = Color.White;
            CreditsLine12b2.Text = "Martin 'Skyhawk' Vance";

            CreditsLine12b3.DispRect = new Rectangle(xPos, yPos + 40, _width / 2 - 10, 20);
            CreditsLine12b3.Font = theApp.SmallFont;
            CreditsLine12b3.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b3.TextColor = Color.White;
            CreditsLine12b3.Text = "Gary Nolan (GaryN)";

            CreditsLine12b4.DispRect = new Rectangle(_width / 2 + 20, yPos + 40, _width / 2 - 10, 20);
            CreditsLine12b4.Font = theApp.SmallFont;
            CreditsLine12b4.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b4.TextColor = Color.White;
            CreditsLine12b4.Text = "Mr. Dale Whitman";

            CreditsLine12b5.DispRect = new Rectangle(xPos, yPos + 60, _width / 2 - 10, 20);
            CreditsLine12b5.Font = theApp.SmallFont;
            CreditsLine12b5.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b5.TextColor = Color.White;
            CreditsLine12b5.Text = "Neil Foster";

            CreditsLine12b6.DispRect = new Rectangle(_width / 2 + 20, yPos + 60, _width / 2 - 10, 20);
            CreditsLine12b6.Font = theApp.SmallFont;
            CreditsLine12b6.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b6.TextColor = Color.White;
            CreditsLine12b6.Text = "Rico Barrett";

            CreditsLine12b7.DispRect = new Rectangle(xPos, yPos + 80, _width / 2 - 10, 20);
            CreditsLine12b7.Font = theApp.SmallFont;
            CreditsLine12b7.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b7.TextColor = Color.White;
            CreditsLine12b7.Text = "Ian Calloway";

            CreditsLine12b8.DispRect = new Rectangle(_width / 2 + 20, yPos + 80, _width / 2 - 10, 20);
            CreditsLine12b8.Font = theApp.SmallFont;
            CreditsLine12b8.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b8.TextColor = Color.White;
            CreditsLine12b8.Text = "Carl Benson (Tallpine)";

            CreditsLine12b9.DispRect = new Rectangle(xPos, yPos + 100, _width / 2 - 10, 20);
            CreditsLine12b9.Font = theApp.SmallFont;
            CreditsLine12b9.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b9.TextColor = Color.White;
            CreditsLine12b9.Text = "Lars-Olaf Kessel (deacon)";

            CreditsLine12b10.DispRect = new Rectangle(_width / 2 + 20, yPos + 100, _width / 2 - 10, 20);
            CreditsLine12b10.Font = theApp.SmallFont;
            CreditsLine12b10.TextAlign = DispNode.Alignment.Center;
            CreditsLine12b10.TextColor = Color.White;
            CreditsLine12b10.Text = "Tom Varga (tvarga42)";


        }

        /// <summary>
        /// Order matters here: _panelBack must exist before SetImageSrcRect and CreateButton,
        /// TextBackground must exist before the CreateLine helpers, its rectangle must be set
        /// before the button y is derived from it, and the button must exist before it joins the
        /// tab order.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The root node is sized to the screen and shows the same splash picture as the
            // backdrop.
            _rootDispNode.DispRect = theApp.ScreenRect;
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\Splash");
            _rootDispNode._name = "creditsback";

            // The null check keeps a single backdrop when Initialize runs again.
            if (_panelBack == null)
            {
                _panelBack = new DispNode();
                _panelBack.DispRect = theApp.ScreenRect;
                _panelBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\Splash");
                _panelBack.TextColor = Color.White;

                _rootDispNode.AddChild(_panelBack);
            }

            SetImageSrcRect();

            // Title Display
            int titleXPos = FindCenterXPos(600);
            // The title box is 600 by 100 and centred horizontally; the text panel below reuses
            // the same x and width.
            int titleYPos = FindEquivalentYPos(20);
            TitleText = new DispNode();
            TitleText.DispRect = new Rectangle(titleXPos, titleYPos, 600, 100);
            TitleText.Font = TitleFont;
            TitleText.TextColor = Color.White;
            TitleText.Alpha = 255;
            TitleText.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\WarPlanPacific");
            TitleText.DontScalePicture = true;
            _panelBack.AddChild(TitleText);

            if (TextBackground == null)
            {
                TextBackground = new DispNode();
                _panelBack.AddChild(TextBackground);
            }

            // The panel fills the height between the title's bottom and the footer: with a
            // 768-pixel screen and titleYPos 20 it is 768 − 20 − 100 − 33 − 5 = 610, so it spans y
            // 120 to 730. The 33 matches the footer's YFromBottom(33) offset, and the extra 5
            // leaves a gap above the footer.
            int nTextBackgroundHeight = theApp.ScreenRect.Height - titleYPos - 100 - 33 - 5;
            TextBackground.DispRect = new Rectangle(titleXPos, titleYPos + 100, 600, nTextBackgroundHeight);
            TextBackground.Font = TitleFont;
            TextBackground.TextColor = Color.White;
            TextBackground.Alpha = 220;
            TextBackground.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
            
            // The y offsets leave room for each group's height: 80 for group 3 (60 to 140), 40 for
            // groups 8 and 9, and 120 for group 12.
            CreateLine1(5, 2);
            CreateLine2(5, 30);
            CreateLine3(5, 60);
            CreateLine4(5, 150);
            CreateLine5(5, 180);
            CreateLine6(5, 210);
            CreateLine7(5, 240);
            CreateLine8(5, 270);
            CreateLine9(5, 320);
            CreateLine10(5, 365);
            CreateLine11(5, 395);
            CreateLine12(5, 425);

            // The button's top sits 36 + 19 = 55 pixels above the panel's bottom; with the 730
            // bottom from the example above, yButton = 730 − 36 − 19 = 675.
            int btnHt = 36;
            int yButton = TextBackground.DispRect.Bottom - btnHt - 19;

            // Placed at titleXPos + 200 with a width of 200, so it fills the middle third of the
            // 600-wide column; the Resume command it sends makes OnCommand close the panel.
            _closeButton = CreateButton("Close", new Rectangle(titleXPos + 200, yButton, 200, btnHt), WPP.CommandID.Resume);

            if (CopyrightText == null)
            {
                CopyrightText = new DispNode();
                _panelBack.AddChild(CopyrightText);
            }

            // Bottom-left footer text in black, 10 pixels from the left edge and at the same
            // height as the version text.
            CopyrightText.DispRect = new Rectangle(10, YFromBottom(33), 600, 30);
            CopyrightText.TextAlign = DispNode.Alignment.Left;
            CopyrightText.Font = theApp.NormalFont;
            CopyrightText.TextColor = Color.Black;
            CopyrightText.Alpha = 255;
            CopyrightText.Text = "Copyright 2008, Harbor Light Softworks.  All Rights Reserved.";

            if (VersionText == null)
            {
                VersionText = new DispNode();
                _panelBack.AddChild(VersionText);
            }

            VersionText.DispRect = new Rectangle(XFromRight(224), YFromBottom(33), 214, 30);
            VersionText.TextAlign = DispNode.Alignment.Right;
            VersionText.Font = theApp.NormalFont;
            VersionText.TextColor = Color.Black;
            VersionText.Alpha = 255;

            VersionText.Text = theApp.VersionString;

            // The Close button is the only entry this panel adds to the tab order, and it is made
            // current so that it starts selected.
            AddButtonToTabOrderList(_closeButton);
            SetCurrentButton(_closeButton);
        }

        public override void Resize()
        {
            base.Resize();

            int titleXPos = FindCenterXPos(600);
            int titleYPos = FindEquivalentYPos(20);
            if (TitleText != null)
            {
                TitleText.DispRect = new Rectangle(titleXPos, titleYPos, 600, 100);
            }

            
            if (CopyrightText != null)
            {
                CopyrightText.DispRect = new Rectangle(10, YFromBottom(33), 600, 30);
            }            
           
            if (VersionText != null)
            {
                VersionText.DispRect = new Rectangle(XFromRight(224), YFromBottom(33), 214, 30);
            }
            
            SetImageSrcRect();
        }
        
        protected void SetImageSrcRect() // Set the background image clipping
        {
            // If screen is 4:3 or narrower, image is cropped.
            // We create a 16:9 source rectangle in this case and
            // clip "equal" parts off the wide sides. We make sure
            // the image top and bottom remain unclipped.

            if (theApp.ScreenAspectRatio <= 1.34)
            {
                // Worked case: for 1024 by 768 the aspect ratio is 1.333, which is at most 1.34,
                // so width169 = (int)(768 × 1.778) = 1365 and the source x is (1365 − 1024) / 2 =
                // 170, giving a source rectangle of (170, 0, 1024, 768).
                int width169 = (int)(theApp.ScreenRect.Height * 1.778);
                Rectangle temp = new Rectangle((width169 - theApp.ScreenRect.Width) / 2, 0,
                    theApp.ScreenRect.Width, theApp.ScreenRect.Height);
                // Only _panelBack's picture is cropped; the root node's splash picture is not
                // passed through ClipSrcRect.
                _panelBack.ClipSrcRect(true, temp);
            }
            else
                _panelBack.ClipSrcRect(false, Rectangle.Empty);
        }
        
        /// <summary>
        /// Calls OnMenuOut first, then asks the owner to close this panel.
        /// </summary>
        protected void HandleClose()
        {
            OnMenuOut();
            TellOwnerToCloseUs();
        }

        /// <summary>
        /// Only CommandID is inspected; Resume (from the Close button) and Back both close the
        /// panel, and every other command is ignored.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID,
            Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    HandleClose();
                    break;
            }
        }
    }
}
