/*
 * Shows saved-game files in a scrolling list panel that reuses a fixed pool of seven
 * SavedFileButton controls. CreateButtons builds the pool once, as children of _menuBack, and
 * leaves every button hidden and disabled. The ListPanel overrides bind a pooled button to the
 * entry of _savedGames at a list index and report how many entries there are. GetButtonWithSGF
 * maps a file back to the button currently bound to it, and SetSelection selects an entry by
 * raising the same SelectFile command a bound button carries.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NORRIREL.Disp;
using NORRIREL.Elements;


namespace NORRIREL.Engine
{
    public class FileListPanel : ListPanel
    {
        
        /// <summary>
        /// Entries shown by the panel; NumListItems, AttachItem and SetSelection all treat null as
        /// an empty list.
        /// </summary>
        public List<SavedGameFile> _savedGames;
        
        public FileListPanel(WPP app)
            : base(app)
        {
            this._isModal = false;
            // Fixed layout: each row is 480 by 75 pixels and at most seven rows are visible at
            // once.
            this.Position = new Point(5, 10);
            this.Title = "Saved Games";
            this.ButtonWidth = 480;
            this.ButtonHeight = 75;
            this.MaxVisibleEntries = 7;
        }

        protected override void CreateButtons()
        {
            // The buttons are added as children of _menuBack, so nothing can be created until that
            // background exists.
            if (this._menuBack == null)
                return;

            // First create the buttons with the default font and string sizes
            if (this._buttons.Count == 0)
            {
                // Despite its name this value is the Y coordinate of each row; rows start at 40
                // and step by ButtonHeight, so with 75-pixel rows they sit at 40, 115, 190 and so
                // on down to 490.
                int curXPos = 40;
                SavedFileButton savedFileButton;
                for (int i = 0; i < 7; i++)
                {
                    // Note that the disprect will be refreshed for the
                    // actual height and width later
                    savedFileButton = new SavedFileButton(this.theApp);
                    // Each button is inset from its row: 465 wide and 70 high for the default
                    // sizes, which leaves a 5-pixel gap between rows.
                    savedFileButton.DispRect = new Rectangle(3,
                        curXPos,
                        this.ButtonWidth - 15,
                        this.ButtonHeight - 5);
                    // Buttons stay hidden and disabled until an entry is bound to them.
                    savedFileButton.IsVisible = false;
                    savedFileButton.Enabled = false;
                    
                    savedFileButton.cmdID = WPP.CommandID.SelectFile;
                    savedFileButton.cmdID = WPP.CommandID.EditSavedGameFile;
                    savedFileButton.cmdTarget = this;
                    this._menuBack.AddChild(savedFileButton);
                    // Each button is kept both under _menuBack and in _buttons, which
                    // GetButtonWithSGF searches.
                    this._buttons.Add(savedFileButton);
                    
                    curXPos += this.ButtonHeight;
                }
            }
            // The current button is cleared before the base class runs, so no highlight survives a
            // rebuild.
            SetCurrentButton(null);
            base.CreateButtons();
        }
        protected override void AttachItem(DispButton db, int listIdx)
        {
            if (db != null)
            {
                SavedGameFile sgf;
                SavedFileButton sgfb;
                // An index past the end, or a null list, clears the button's file and subject so
                // it no longer refers to an entry.
                if (_savedGames != null && _savedGames.Count > listIdx)
                {
                    sgf = _savedGames[listIdx];
                    sgfb = db as SavedFileButton;
                    sgfb.SGF = sgf;
                    // The command is set back to SelectFile on every bind.
                    db.cmdID = WPP.CommandID.SelectFile;
                    db.SubjectElement = sgf;
                    sgfb.IsDirectory = sgf._bIsDirectory;
                    // Directories can be opened but not dragged.
                    sgfb.Dragable = !sgf._bIsDirectory;
                }
                else
                {
                    sgfb = db as SavedFileButton;
                    sgfb.SGF = null;
                    db.SubjectElement = null;
                }
            }
        }
        /// <summary>
        /// Compares by reference over the seven pooled buttons; returns null when no button is
        /// currently bound to this file.
        /// </summary>
        public SavedFileButton GetButtonWithSGF(SavedGameFile sgf)
        {
            foreach (SavedFileButton curButton in this._buttons)
            {
                if (curButton.SGF == sgf)
                {
                    return curButton;
                }
            }
            return null;
        }
        protected override int NumListItems()
        {
            if (_savedGames != null)
                return _savedGames.Count;
            return 0;
        }

        protected void SetSelection(int idx)
        {
            // An index at or past the count, or a null list, is ignored.
            if (_savedGames != null && _savedGames.Count > idx)
            {
                Element setObject = _savedGames[idx];
                // Raises the SelectFile command with the file as subject, the same command a bound
                // button carries; the point is only a placeholder position.
                OnCommand(new Point(0, 0), WPP.CommandID.SelectFile, setObject, null);
            }
        }

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            // Adds no handling of its own and passes every command to ListPanel.
            base.OnCommand(mousePt, CommandID, eSubject, eObject);
        }
    }
}
