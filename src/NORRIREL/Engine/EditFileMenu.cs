/*
 * A non-modal list of four file actions for one saved game (open or save, rename, delete, new
 * folder), used together with a FilePanel. The owner sets _parentFilePanel, _savePanel and SGF,
 * then calls CalcAllowed so the enable flags are ready before the base ListPanel asks AttachItem
 * for each button. A pressed button returns its command ID through OnCommand. OnCommand passes the
 * action and SGF to the parent panel and clears OwningScreen. Commands it does not handle go to
 * the base class.
 */
using NORRIREL.Disp;
using NORRIREL.Elements;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

namespace NORRIREL.Engine
{
    public class EditFileMenu: ListPanel
    {
		public FilePanel _parentFilePanel;
        protected SavedGameFile _sgf;
        /// <summary>
        /// Only changes the first button's label ("Save" when true, "Open" otherwise); its command
        /// ID is OpenFile in both cases.
        /// </summary>
        public bool _savePanel;

        /// <summary>
        /// These flags are read by AttachItem and written only by CalcAllowed. On a new menu, edit
        /// and delete stay false until CalcAllowed sees a non-null SGF.
        /// </summary>
        private bool bIsActionAllowed;
        private bool bIsDeleteAllowed;
        private bool bIsCreateAllowed;
        private bool bIsEditAllowed;

        public EditFileMenu(WPP app): base(app)
        {
            _isModal = false;

            ShowTitle = false;

            ButtonWidth = 200;
            ButtonHeight = 50;

            // Equals the four entries reported by NumListItems.
            MaxVisibleEntries = 4;

            _sgf = null;
        }

		public SavedGameFile SGF
		{
			get {return _sgf;}
			set { _sgf = value;}
		}

        protected string ActionText
        {
            get
            {
                return _savePanel ? "Save" : "Open";
            }
        }

        /// <summary>
        /// Action and New Folder are always enabled. A file flagged with _bIsSpecialFileName cannot
        /// be renamed or deleted. A null SGF leaves the edit and delete flags as they were.
        /// </summary>
        public void CalcAllowed()
        {
            bIsActionAllowed = true;
            bIsCreateAllowed = true;

            if (_sgf != null)
            {
                bIsEditAllowed = !_sgf._bIsSpecialFileName;
                bIsDeleteAllowed = !_sgf._bIsSpecialFileName;
            }
        }

        protected override int NumListItems()
        {
            return 4;
        }

        /// <summary>
        /// All four handlers work the same way: with no parent panel they do nothing, otherwise
        /// they call the matching FilePanel method and clear OwningScreen.
        /// </summary>
        protected void HandleAction()
        {
            if (_parentFilePanel != null)
            {
                _parentFilePanel.EditFileAction(SGF);
                OwningScreen = null;
            }
        }

        protected void HandleEditFileName()
        {
            if (_parentFilePanel != null)
            {
                _parentFilePanel.EditFileName(SGF);
                OwningScreen = null;
            }
        }

        protected void HandleDelete()
        {
            if (_parentFilePanel != null)
            {
                _parentFilePanel.DeleteFile(SGF);
                OwningScreen = null;
            }
        }

        protected void HandleCreateDir()
        {
            if (_parentFilePanel != null)
            {
                _parentFilePanel.CreateDir();
                OwningScreen = null;
            }
        }

        /// <summary>
        /// Maps list index 0 to 3 to Open/Save, Edit Name, Delete and New Folder. Every button
        /// carries the current _sgf as its ObjectElement, and its enabled state comes from the
        /// CalcAllowed flags.
        /// </summary>
        protected override void AttachItem(DispButton db, int listIdx)
        {
            switch (listIdx)
            {
                case 0:
                    {
                        db.Text = ActionText;
                        db.cmdID = WPP.CommandID.OpenFile;
                        db.Enabled = bIsActionAllowed;
                        db.ObjectElement = _sgf;
                        break;
                    }
                case 1:
                    {
                        db.cmdID = WPP.CommandID.EditFileName;
                        db.Text = "Edit Name";
                        db.Enabled = bIsEditAllowed;
                        db.ObjectElement = _sgf;
                        break;
                    }
                case 2:
                    {
                        db.Text = "Delete";
                        db.cmdID = WPP.CommandID.DeleteFile;
                        db.Enabled = bIsDeleteAllowed;
                        db.ObjectElement = _sgf;
                        break;
                    }
                case 3:
                    {
                        db.cmdID = WPP.CommandID.CreateDir;
                        db.Text = "New Folder";
                        db.Enabled = bIsCreateAllowed;
                        db.ObjectElement = _sgf;
                        break;
                    }
            }
        }

        /// <summary>
        /// Each of the four button commands goes to its handler. Anything else, such as a command
        /// the base list uses, falls through to ListPanel.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Elements.Element eSubject, Elements.Element eObject)
        {
			switch (CommandID)
			{
                case (WPP.CommandID.OpenFile):
                {
                    HandleAction();
                    break;
                }
                case (WPP.CommandID.EditFileName):
                {
                    HandleEditFileName();
                    break;
                }
                case (WPP.CommandID.DeleteFile):
                {
                    HandleDelete();
                    break;
                }
                case (WPP.CommandID.CreateDir):
                {
                    HandleCreateDir();
                    break;
                }
				default:
				{
					base.OnCommand(mousePt, CommandID, eSubject, eObject);	
					break;
				}
			}
		}
    }
}
