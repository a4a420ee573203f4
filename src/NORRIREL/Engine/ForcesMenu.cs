/*
 * Builds a modal menu of force reports for one side, chosen by _side, and opens the chosen report
 * screen in its place. Initialize picks side-specific title art, labels and command IDs, sets the
 * layout, and then adds a Back button and three report buttons. OnCommand routes each command ID
 * to a handler. The losses, active-ship and reinforcement handlers collect ships from the active
 * game. Only when at least one ship is found do they build a report list screen, initialize it,
 * hand it the ships, and ask the owner to close the menu stack and move to it. When nothing is
 * found, the menu stays open.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework.Content;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public class ForcesMenu : Menu
    {
        /// <summary>
        /// Must be set before Initialize. Any value other than Allies selects the Japanese title,
        /// labels and commands. It also chooses which sunk-ship list SetEnableButtons checks.
        /// </summary>
        public sides _side;

        DispButton LosesButton;
        DispButton ActiveShipsButton;
        DispButton ReinforcementsButton;
        DispButton backButton;

        public ForcesMenu(WPP app) : base (app)
        {
		}

		/// <summary>
		/// Layout values and flags are assigned before base.Initialize, and buttons are added after
		/// it. Back is added first and leads the tab order, followed by losses, active ships and
		/// reinforcements.
		/// </summary>
		public override void Initialize()
		{
            Title = "Forces";

            string lbl1, lbl2, lbl3;
            WPP.CommandID cid1, cid2, cid3;
            if (_side == sides.Allies)
            {
                TitleImage = theApp.GameContent.Load<Texture2D>("Content\\Titles\\AlliedForces");
                lbl1 = "Ship Losses";
                lbl2 = "Active Ships";
                lbl3 = "Reinforcements";
                cid1 = WPP.CommandID.AlliedLoses;
                cid2 = WPP.CommandID.AlliedActiveShips;
                cid3 = WPP.CommandID.AlliedReinforcements;
            }
            else
            {
                TitleImage = theApp.GameContent.Load<Texture2D>("Content\\Titles\\JapaneseForces");
                lbl1 = "Ship Loses";
                lbl2 = "Active Ships";
                lbl3 = "Reinforcements";
                cid1 = WPP.CommandID.JapaneseLoses;
                cid2 = WPP.CommandID.JapaneseActiveShips;
                cid3 = WPP.CommandID.JapaneseReinforcements;
            }

			Margin_Top = 10;		// Top Margin
			Margin_Side = 30;		// Each side
			Margin_Title = 10;		// Title
			Margin_Bottom = 25;		// Bot    								
			Margin_Button = 5;   	// Button Top/Bot margins
			ButtontWidth = 380;

			SelfCenterOnScreen(209);
			Height = 350;

            TitleFont = theApp.PanelHeading;
			ButtonFont = theApp.MenuFont;

            bModal = true;
            DimBackground = true;
            

            base.Initialize();
            
            backButton = this.AddButton("Back", WPP.CommandID.Back);
            LosesButton = AddButton(lbl1, cid1);
            ActiveShipsButton = AddButton(lbl2, cid2);
            ReinforcementsButton = AddButton(lbl3, cid3);

            AddButtonToTabOrderList(backButton);
            AddButtonToTabOrderList(LosesButton);
            AddButtonToTabOrderList(ActiveShipsButton);
            AddButtonToTabOrderList(ReinforcementsButton);

            // Must run after the buttons exist, since it sets LosesButton.Enabled.
            SetEnableButtons();

            SetCurrentButton(null);
        }

        /// <summary>
        /// Only the losses button depends on game state: it is enabled when the side's sunk list is
        /// non-empty. Without an active game, no button state is changed.
        /// </summary>
        public void SetEnableButtons()
        {
            GameNode theGame = this.TheApp.ActiveGame;
            if (theGame != null)
            {
                if (_side == sides.Allies)
                {
                    LosesButton.Enabled = theGame._AlliedShipsSunk.Count > 0;
                }
                else
                {
                    LosesButton.Enabled = theGame._JapaneseShipsSunk.Count > 0;
                }
            }
        }
 
        /// <summary>
        /// Walks the side's order of battle and keeps the children that are ships marked sunk, in
        /// OOB order. A missing game or OOB yields an empty list, and no screen opens.
        /// </summary>
        public void HandleShowLosses(sides side, string title)
        {
            List<Ship> theShipsSunk = new List<Ship>();

            if (this.TheApp.ActiveGame != null)
            {
                OOB theOOB = this.TheApp.ActiveGame.GetOOB(side);
                if (theOOB != null)
                {
                    foreach (Element e in theOOB.children)
                    {
                        if (e is Ship)
                        {
                            Ship aShip = e as Ship;
                            if (aShip.IsSunk)
                            {
                                theShipsSunk.Add(aShip);
                            }
                        }
                    }
                }
            }
            if (theShipsSunk.Count > 0)
            {
                SunkShipReportList menuScreen = new SunkShipReportList(this.TheApp);
                menuScreen.ShowTitle = false;
                menuScreen.Title = title;

                // Centers a 324-pixel-wide report horizontally, 10 pixels from the top. On a
                // 1280-wide screen, xPos is (1280 - 324) / 2 = 478.
                int xPos = (theApp.ScreenRect.Width - 324) / 2;
                menuScreen.Position = new Point(xPos, 10);

                menuScreen.IsModal = true;
                // The ship list is assigned after Initialize, and the transition is requested only
                // once the screen has its title, position, modality and ships.
                menuScreen.Initialize();
                menuScreen.ShipList = theShipsSunk;
                TellOwnerToCloseStackAndTransitionTo(menuScreen);
            }
        }

        /// <summary>
        /// Wrappers that fix the side and report title for OnCommand.
        /// </summary>
        public void HandleShowAlliedLoses()
        {
            HandleShowLosses(sides.Allies, "Allied Ships Sunk");
        }

        public void HandleShowJapaneseLoses()
        {
            HandleShowLosses(sides.Japan, "Japanese Ships Sunk");
        }

        /// <summary>
        /// Collects the ships that are in play on the current turn. They are added through the
        /// IList&lt;Ship&gt; view of a SortedShipList, and that same object becomes the report's
        /// ShipList.
        /// </summary>
        public void HandleShowActive(sides side, string title)
        {
            SortedShipList theShipsSunk = new SortedShipList();
            IList<Ship> theShipList = theShipsSunk as IList<Ship>;

            if (this.TheApp.ActiveGame != null)
            {
                OOB theOOB = this.TheApp.ActiveGame.GetOOB(side);
                if (theOOB != null)
                {
                    foreach (Element e in theOOB.children)
                    {
                        if (e is Ship)
                        {
                            Ship aShip = e as Ship;
                            if (aShip.IsInPlay(this.TheApp.ActiveGame.turn))
                            {
                                theShipList.Add(aShip);
                            }
                        }

                    }
                }
            }
            if (theShipList.Count > 0)
            {
                ActiveShipReportList menuScreen = new ActiveShipReportList(this.TheApp);
                menuScreen.ShowTitle = false;
                menuScreen.Title = title;

                // Same centering as the losses report: a 324-wide screen placed 10 pixels from the
                // top.
                int xPos = (theApp.ScreenRect.Width - 324) / 2;
                menuScreen.Position = new Point(xPos, 10);

                menuScreen.IsModal = true;
                menuScreen.Initialize();
                menuScreen.ShipList = theShipList;
                TellOwnerToCloseStackAndTransitionTo(menuScreen);
            }
        }

        public void HandleShowAlliedActive()
        {
            HandleShowActive(sides.Allies, "Allied Active Ships");
        }

        public void HandleShowJapaneseActive()
        {
            HandleShowActive(sides.Japan, "Japanese Active Ships");
        }

        /// <summary>
        /// Gathers only future arrivals for the requested side, grouped in ascending turn order.
        /// Turns whose list entry is null are skipped.
        /// </summary>
        public void HandleShowReinforcements(sides side, string title)
        {
            List<Ship> theReinforcements = new List<Ship>();

            GameNode theGame = theApp.ActiveGame;
            if (theGame != null)
            {
                // Starts after the current turn and includes MaxTurnNumber. On turn 5 of 8 it
                // reads turns 6, 7 and 8, and on the final turn the loop body never runs.
                for (uint theTurn = theGame.turn + 1; theTurn <= theGame.MaxTurnNumber; theTurn++)
                {
                    ReinforcementList aList = theGame.reinforcementsByTurn[theTurn];
                    if (aList != null)
                    {
                        foreach (Ship aShip in aList)
                        {
                            if (aShip._side == side)
                            {
                                theReinforcements.Add(aShip);
                            }
                        }
                    }
                }
            }
            if (theReinforcements.Count > 0)
            {
                ReinforcementShipReportList menuScreen = new ReinforcementShipReportList(this.TheApp);
                // Title is set before ShowTitle here, the reverse of the other two reports; both
                // are plain property assignments made before Initialize.
                menuScreen.Title = title;
                menuScreen.ShowTitle = false;

                int xPos = (theApp.ScreenRect.Width - 324) / 2;
                menuScreen.Position = new Point(xPos, 10);

                menuScreen.IsModal = true;
                menuScreen.Initialize();
                menuScreen.ShipList = theReinforcements;
                TellOwnerToCloseStackAndTransitionTo(menuScreen);
            }
        }
        
        public void HandleShowAlliedReinforcements()
        {
            HandleShowReinforcements(sides.Allies, "Allied Reinforcements");
        }

        public void HandleShowJapaneseReinforcements()
        {
            HandleShowReinforcements(sides.Japan, "Japanese Reinforcements");
        }

        public void HandleShowBases(sides side, string title)
        {
        }

        public void HandleShowAlliedBases()
        {
            HandleShowBases(sides.Allies, "Allied Bases");
        }

        public void HandleShowJapaneseBases()
        {
            HandleShowBases(sides.Japan, "Japanese Bases");
        }
        
        /// <summary>
        /// Each report command is forwarded to the handler for its side. Back calls OnMenuOut and
        /// then asks the owner to close this menu. Command IDs not matched here are ignored.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.AlliedLoses:
                    OnMenuIn();
                    HandleShowAlliedLoses();
                    break;
                case WPP.CommandID.JapaneseLoses:
                    OnMenuIn();	
                    HandleShowJapaneseLoses();
                    break;
                case WPP.CommandID.AlliedActiveShips:
                    OnMenuIn();	
                    HandleShowAlliedActive();
                    break;
                case WPP.CommandID.JapaneseActiveShips:
                    OnMenuIn();				
			        HandleShowJapaneseActive();
                    break;
                case WPP.CommandID.AlliedReinforcements:
                    HandleShowAlliedReinforcements();
                    break;
                case WPP.CommandID.JapaneseReinforcements:
                    HandleShowJapaneseReinforcements();
                    break;
                case WPP.CommandID.AlliedBases:
                    OnMenuIn();		
			        HandleShowAlliedBases();
                    break;
                case WPP.CommandID.JapaneseBases:
                    OnMenuIn();	
                    HandleShowJapaneseBases();
                    break;
                case WPP.CommandID.Back:
                    OnMenuOut();
                    TellOwnerToCloseUs();
                    break;
            }
        }
    }
}
