/*
 * Shows a modal file browser over a storage container's folder, where the player can open, move,
 * rename, delete and create entries. Initialize lays out the panel and asks the app for storage.
 * When the Device property is later set, the container is opened, the start folder is chosen and
 * EnumerateFiles fills the list panel with folder and file entries. Clicks come back through
 * OnCommand to HandleSelectEntry, which enters a folder, moves a dropped file into a folder, or
 * selects a file and issues the subclass's GoButtonCmd. Renaming spans EditFileName, OnKeyDown and
 * EndEditFileName, which share _sfbEditing, sgfEditing and _editFileNameNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;

using NORRIREL.Elements;
using NORRIREL.Disp;


namespace NORRIREL.Engine
{
    public class FilePanel : Panel
    {
        /// <summary>
        /// _position starts as a horizontal margin and vertical offset on a 1024x768 layout, and
        /// Initialize overwrites it with the screen coordinates of the panel's top-left corner.
        /// </summary>
        protected Point _position;
        protected int _width;
        protected int _height;
        /// <summary>
        /// Assigned through the Device property; _container stays null until a device arrives, and
        /// EnumerateFiles does nothing while it is null.
        /// </summary>
        protected StorageDevice _device;
        protected StorageContainer _container;
        /// <summary>
        /// When false, entries whose display name contains "(Autosave)" and subfolders named
        /// Scenarios are left out of the list.
        /// </summary>
        protected bool _bAllowAutosaveInList;

        private DispNode _panelBack;
        protected FileListPanel _fileListPanel;
        private DispNode _titleDisplay;
        private DispButton _cancelButton;
        /// <summary>
        /// Rebuilt by each EnumerateFiles: subfolder names without extension plus file names with
        /// extension from the listed folder.
        /// </summary>
        protected List<string> FileNamesInUse = new List<string>();
        protected SavedGameFile _currentSGF;
        private EditFileMenu _efm;
        /// <summary>
        /// When set, Close goes to the splash screen instead of closing panels on the owning
        /// screen.
        /// </summary>
        public bool bGotoSplashScreenOnClose;
        /// <summary>
        /// The folder currently listed; it starts at the container path and changes when the player
        /// enters a folder or the [..] entry.
        /// </summary>
        public string PathToEnumerate;
        /// <summary>
        /// These three hold an in-progress rename: the button in edit mode, its text input node and
        /// the entry being renamed. A non-null _editFileNameNode is what OnKeyDown and
        /// HandleSelectEntry treat as editing.
        /// </summary>
        protected SavedFileButton _sfbEditing;
        public DispInput _editFileNameNode;
        protected SavedGameFile sgfEditing;

        public FilePanel(WPP app)
            : base(app)
        {
            _position.X = 250;
            _position.Y = 25;
            _width = 500;
            _height = 650;
            _container = null;
            _currentSGF = null;
        }

        /// <summary>
        /// Chooses the first folder to list once the container is open; LoadGamePanel overrides it
        /// to start in a subfolder.
        /// </summary>
        protected virtual void OnInitialDirectorySet()
        {
            PathToEnumerate = this._container.Path;
        }

        /// <summary>
        /// Runs on every Device assignment: it opens the container, chooses the start folder and
        /// fills the list. A null device leaves the current container and list as they are.
        /// </summary>
        protected void OnDeviceUpdated()
        {
            if (_device != null)
            {
                _container = _device.OpenContainer("WarPlanPacific");
                OnInitialDirectorySet();
                EnumerateFiles();
            }
        }

        /// <summary>
        /// Disposes and forgets the container, so later enumerations do nothing until a new device
        /// is set.
        /// </summary>
        protected void DoneWithContainer()
        {
            if (_container != null)
            {
                _container.Dispose();
                _container = null;
            }
        }

        public StorageDevice Device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
                OnDeviceUpdated();
            }
        }

        /// <summary>
        /// Closes only this panel, not the whole stack, when storage can't be obtained.
        /// </summary>
        public void RequestStorageFailed()
        {
            Close(false);
        }

        /// <summary>
        /// Gives the list panel a fresh empty list, so entries from an earlier enumeration are
        /// dropped before new ones are added.
        /// </summary>
        protected virtual void CreateSavedGamesFileList()
        {
            if (_fileListPanel != null)
            {
                _fileListPanel._savedGames = new List<SavedGameFile>();
            }
        }

        /// <summary>
        /// Adds nothing when the list panel or its list doesn't exist yet, and skips autosave
        /// entries unless _bAllowAutosaveInList is set.
        /// </summary>
        protected virtual void AddSavedGameToFileList(SavedGameFile sgf)
        {
            if (_fileListPanel != null)
            {
                if (_fileListPanel._savedGames != null)
                {
                    if (_bAllowAutosaveInList || !sgf.DisplayFileName.Contains("(Autosave)"))
                    {
                        _fileListPanel._savedGames.Add(sgf);
                    }
                }
            }
        }

        /// <summary>
        /// Orders paths by last write time (UTC) through a SortedList keyed by timestamp. An equal
        /// timestamp is bumped one tick at a time until it is unique: two files written at time T
        /// become T and T plus one tick, and the later path sorts after the earlier one. For
        /// newest-first, each value is inserted at the front of a new list, which reverses the
        /// ascending order. Otherwise the SortedList's value view is returned as it is.
        /// </summary>
        protected IList<string> SortFilesByDate(ICollection<string> unsortedList, bool bNewestFirst)
        {   
            SortedList<DateTime, string> sortedList = new SortedList<DateTime, string>();

            foreach (string fullPath in unsortedList)
            {
                DateTime time = Directory.GetLastWriteTimeUtc(fullPath);
                while (sortedList.ContainsKey(time))
                {
                    time = time.AddTicks(1);
                }
                sortedList.Add(time, fullPath);
            }
            IList<string> vals = sortedList.Values;
            IList<string> sorted = null;
            if (bNewestFirst)
            {
                sorted = new List<string>();
                foreach (string s in vals)
                {
                    sorted.Insert(0, s);
                }
            }
            else
            {
                sorted = vals;
            }
            
            return sorted;
        }

        /// <summary>
        /// Rebuilds the list for PathToEnumerate in this order: an optional [..] parent entry, then
        /// subfolders, then files, then RecalcList to refresh the display. Nothing happens until
        /// both the container and the list panel exist, so the call made from CreateFileListPanel
        /// during Initialize lists nothing.
        /// </summary>
        protected virtual void EnumerateFiles()
        {
            if (this._container != null)
            {
                if (_fileListPanel != null)
                {
                    // The container path counts as root, and no [..] entry is offered there, so
                    // navigation can't climb out of the container.
                    bool bRoot = (PathToEnumerate == _container.Path);
                    FileNamesInUse.Clear();
                    CreateSavedGamesFileList();
                    // Add .. if not in root
                    if (!bRoot)
                    {
                        // Directory.GetParent returns null only at a filesystem root, and then no
                        // [..] entry is added.
                        DirectoryInfo parentDir = Directory.GetParent(PathToEnumerate);
                        if (parentDir != null)
                        {
                            SavedGameFile parentDirFile = new SavedGameFile(parentDir.FullName, true);
                            parentDirFile.UseSpecialDisplayFilename = "[..]";
                            AddSavedGameToFileList(parentDirFile);
                        }
                    }
                    ICollection<string> dirs = Directory.GetDirectories(PathToEnumerate);
                    foreach (string dir in dirs)
                    {
                        // Scenarios folders are hidden by the same flag that hides autosaves.
                        if (_bAllowAutosaveInList || Path.GetFileNameWithoutExtension(dir) != "Scenarios")
                        {
                            SavedGameFile sgfDir = new SavedGameFile(dir, true);
                            AddSavedGameToFileList(sgfDir);
                            FileNamesInUse.Add(Path.GetFileNameWithoutExtension(dir));
                        }
                    }
                    
                    ICollection<string> fileNames = Directory.GetFiles(PathToEnumerate);
                    // Outside PBEM paths, files keep the order Directory.GetFiles returns.
                    IList<string> sortedFiles = (IList<string>)fileNames;
                    
                    // Any path containing PBEM, including its subfolders, lists the newest files
                    // first.
                    if (PathToEnumerate.Contains("PBEM"))
                    {
                        sortedFiles = SortFilesByDate(fileNames, true);
                    }
                    foreach (string fileName in sortedFiles)
                    {
                        SavedGameFile sgf = new SavedGameFile(fileName);
                        AddSavedGameToFileList(sgf);
                        FileNamesInUse.Add(Path.GetFileName(fileName));
                    }
                    _fileListPanel.RecalcList();
                }
            }
        }

        /// <summary>
        /// Builds a menu-styled button whose cmdID goes back to this panel's OnCommand, and makes
        /// it a child of _panelBack.
        /// </summary>
        DispButton CreateButton(string text, Rectangle rect, WPP.CommandID cmdID)
        {

            DispButton button = new DispButton();
            button.DispRect = rect;
            button.Text = text;
            button.NormalColor = theApp.MenuNormalColor;
            button.HighlightColor = theApp.MenuHighlightColor;
            button.SelectedColor = theApp.MenuSelectedColor;
            button.DisabledColor = theApp.MenuDisabledColor;
            button.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\NewButtonBack");
            button.PictureColor = Color.White;
            button.AlwaysUseNormalColorForPicture = true;
            button.Font = this.theApp.MenuFont;
            button.cmdTarget = this;
            button.cmdID = cmdID;
            button.SubjectElement = null;
            button.ObjectElement = null;
            _panelBack.AddChild(button);

            return button;
        }

        /// <summary>
        /// Creates the embedded list at (10,10), titled from TitleText and owned by this panel,
        /// then tries an initial enumeration.
        /// </summary>
        protected virtual void CreateFileListPanel()
        {
            _fileListPanel = new FileListPanel(theApp);
            _fileListPanel.Position = new Point(10, 10);
            _fileListPanel.IsModal = false;
            _fileListPanel.Title = this.TitleText;
            _fileListPanel.Initialize();
            _fileListPanel.OwningScreen = this;
            EnumerateFiles();
        }
       
        /// <summary>
        /// Child display nodes go under the panel background; before Initialize creates that
        /// background, additions and removals are ignored.
        /// </summary>
        public override void AddDispNode(DispNode node)
        {
            if (_panelBack != null)
            {
                _panelBack.AddChild(node);
            }
        }

        public override void RemoveDispNode(DispNode node)
        {
            if (_panelBack != null)
            {
                _panelBack.RemoveChild(node);
            }
        }


        /// <summary>
        /// Subclasses override this and the next two properties to set the list title, the button
        /// label and the command issued when a file is chosen.
        /// </summary>
        protected virtual string TitleText
        {
            get { return "File Panel"; }
        }


        protected virtual string GoButtonText
        {
            get
            {
                return "go";
            }
        }


        protected virtual WPP.CommandID GoButtonCmd
        {
            get { return WPP.CommandID.SaveGame; }
        }

        /// <summary>
        /// Converts _position to the actual screen. X is a margin on a 1024-wide layout, so the
        /// panel width left is 1024 - 2*250 = 524, and that width is centred: a 1280-wide screen
        /// gives X = (1280 - 524)/2 = 378. Y scales with screen height in integer maths, e.g. 1024
        /// * 25 / 768 = 33.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (theApp != null)
            {
                Rectangle appRect = theApp.ScreenRect;
                int availableWidth = Math.Max(0, 1024 - (2 * _position.X));
                int leftOffset = (theApp.ScreenRect.Width - availableWidth)/2;
                int topOffset = (int)(theApp.ScreenRect.Height * _position.Y / 768);
                _position.X = leftOffset;
                _position.Y = topOffset;
            }
            _rootDispNode.DispRect = theApp.ScreenRect;

            // The background is built only on the first call.
            if (_panelBack == null)
            {
                _panelBack = new DispNode();
                _panelBack.DispRect = new Rectangle(_position.X, _position.Y, _width, _height);
                _panelBack.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\TFListBackground");
                _panelBack.TextColor = Color.White;
                _rootDispNode.AddChild(_panelBack);
            }
            CreateFileListPanel();
            // Cancel is centred in the 500-wide panel at (500 - 240)/2 = 130, and sits 50 above
            // its bottom. It sends Resume, which OnCommand turns into Close(false).
            int buttonLeftOffset = (_width - 240)/2;
            int currentTop = _height - 50;
            _cancelButton = CreateButton("Cancel", new Rectangle(buttonLeftOffset, currentTop, 240, 35),
                WPP.CommandID.Resume);
            _cancelButton.Enabled = true;
            AddButtonToTabOrderList(_cancelButton);
            SetCurrentButton(null);
            // The list stays empty until Device is set, and that assignment triggers the first
            // real enumeration.
            theApp.RequestStorage(this);
        }

        /// <summary>
        /// Selects the entry at idx in the current list; an index at or past the count is ignored.
        /// </summary>
        protected void SetSelection(int idx)
        {
            if (_fileListPanel != null)
            {
                if (_fileListPanel._savedGames != null)
                {
                    if (_fileListPanel._savedGames.Count > idx)
                    {
                        SavedGameFile sgf = _fileListPanel._savedGames[idx];
                        this.HandleSelectSavedGameFile(sgf);
                    }
                }
            }
        }

        /// <summary>
        /// Only records the choice; LoadGamePanel later reads _currentSGF when loading.
        /// </summary>
        protected virtual void HandleSelectSavedGameFile(SavedGameFile sgf)
        {
            _currentSGF = sgf;
        }

        /// <summary>
        /// Only SavedGameFile subjects change the selection.
        /// </summary>
        protected virtual void HandleSelectFile(Element eSubject)
        {
            if (eSubject is SavedGameFile)
            {
                HandleSelectSavedGameFile(eSubject as SavedGameFile);
            }
        }

        // Find the button that shows the passed saved game file
        private SavedFileButton GetButtonForSGF(SavedGameFile sgf)
        {
            SavedFileButton resultButton = null;
            if (_fileListPanel != null)
            {
                resultButton = _fileListPanel.GetButtonWithSGF(sgf);
                if (resultButton != null)
                {
                    return resultButton;
                }
            }
            return resultButton;
        }

        /// <summary>
        /// Opens the per-entry EditFileMenu at the mouse point, converted to panel-relative
        /// coordinates: a click at (600,300) on a panel at (378,25) places the menu at (222,275).
        /// No menu opens while a folder named Scenarios is listed.
        /// </summary>
        protected virtual void HandleEditFile(Element eSubject, Point mousePt)
        {
            if (Path.GetFileNameWithoutExtension(PathToEnumerate) != "Scenarios")
            {
                _efm = new EditFileMenu(this.theApp);
                _efm.SGF = eSubject as SavedGameFile;
                _efm._parentFilePanel = this;
                _efm.IsModal = true;
                _efm.CalcAllowed();
                _efm.Position = new Point(mousePt.X - _position.X, mousePt.Y - _position.Y);
                _efm.Initialize();
                _efm.OwningScreen = this;
            }
        }

        /// <summary>
        /// Lets the edit menu trigger the same open-or-enter action as a click.
        /// </summary>
        public void EditFileAction(SavedGameFile sgf)
        {
            HandleSGFAction(sgf);
        }

        /// <summary>
        /// Starts an inline rename only if the entry has a visible button; OnKeyDown then routes
        /// keystrokes to that button's text node.
        /// </summary>
        public void EditFileName(SavedGameFile sgf)
        {
            _sfbEditing = GetButtonForSGF(sgf);
            if (_sfbEditing != null)
            {
                sgfEditing = sgf;
                _editFileNameNode = _sfbEditing._fileNameNode;
                _sfbEditing.SetEditMode(true);
            }
        }

        /// <summary>
        /// A folder is moved as a whole. A file that no longer exists on disk only gets its stored
        /// path updated, so nothing is moved.
        /// </summary>
        protected virtual void FinishRenameFile(SavedGameFile sgf, string sNewFullPath)
        {
            if (sgf._bIsDirectory)
            {
                Directory.Move(sgf._fullFilePath, sNewFullPath);
            }
            else
            {
                // could have been autosaved during while editing
                if (!sgf.bExists)
                {
                    sgf._fullFilePath = sNewFullPath;
                }
                else
                {
                    File.Move(sgf._fullFilePath, sNewFullPath);
                }
            }
        }

        /// <summary>
        /// Keeps the entry's folder and old extension, because Path.ChangeExtension replaces
        /// whatever extension was typed: with an old ".sav", both "Midway" and "Midway.sav" become
        /// "Midway.sav". Any exception from the move is swallowed, and the entry stays unchanged on
        /// disk.
        /// </summary>
        protected void RenameGame(SavedGameFile sgf, string newName)
        {
            try
            {
                string dir = Path.GetDirectoryName(sgf._fullFilePath);
                string oldExt = Path.GetExtension(sgf._fullFilePath);
                // We don't want a .sav extension twice
                string newNameNoPath = Path.ChangeExtension(newName, oldExt);

                string newFileName = Path.Combine(dir, newNameNoPath);
                FinishRenameFile(sgf, newFileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ends a rename. Committing with non-empty text renames the entry and re-lists the folder.
        /// Cancelling makes the button restore its old name. An empty name on commit renames
        /// nothing. The edit state is cleared in every case, which stops the keyboard routing in
        /// OnKeyDown.
        /// </summary>
        public void EndEditFileName(bool bSaveChanges)
        {
            bool bRenamed = false;
            if (this._editFileNameNode != null)
            {
                if (bSaveChanges)
                {
                    string newName = this._editFileNameNode.Text;
                    if (newName.Length > 0)
                    {
                        RenameGame(sgfEditing, newName);
                        bRenamed = true;
                    }
                }
            }
            if (this._sfbEditing != null)
            {
                if (!bSaveChanges)
                {
                    _sfbEditing.RevertFilename();
                }
                _sfbEditing.SetEditMode(false);
                _sfbEditing = null;
            }
            sgfEditing = null;
            this._editFileNameNode = null;
            if (bRenamed)
            {
                this.EnumerateFiles();
            }
        }

        /// <summary>
        /// Picks the first free name in the listed folder ("new folder", then "new folder 1", "new
        /// folder 2" and so on), creates it and re-lists.
        /// </summary>
        public void CreateDir()
        {
            string subPath = "new folder";
            uint extraID = 0;
            string fullPath = Path.Combine(this.PathToEnumerate, subPath);

            bool bExists = Directory.Exists(fullPath);
            while (bExists)
            {
                extraID++;
                subPath = "new folder " + extraID.ToString();
                fullPath = Path.Combine(this.PathToEnumerate, subPath);
                bExists = Directory.Exists(fullPath);
            }
            Directory.CreateDirectory(fullPath);

            EnumerateFiles();
        }

        /// <summary>
        /// A null entry does nothing. Directory.Delete without the recursive flag removes only an
        /// empty folder.
        /// </summary>
        public void DeleteFile(SavedGameFile sgf)
        {
            if (sgf != null)
            {
                string filePath = sgf._fullFilePath;
                if (sgf._bIsDirectory)
                {
                    Directory.Delete(filePath);
                }
                else
                {
                    File.Delete(filePath);
                }
                EnumerateFiles();
            }
        }

        /// <summary>
        /// closeStackToo closes the owning screen's whole panel stack rather than just this panel.
        /// The splash-screen flag overrides both, and with no owner the panel only detaches itself.
        /// </summary>
        protected void Close(bool closeStackToo)
        {
            if (bGotoSplashScreenOnClose)
            {
                theApp.GotoSplashScreen();
            }
            else if (_owningScreen != null)
            {
                if (closeStackToo)
                {
                    _owningScreen.ClosePanelStack();
                }
                else
                {
                    _owningScreen.CloseStackedPanel();
                }
            }
            else
            {
                OwningScreen = null;
            }
        }

        /// <summary>
        /// Sets AllKeysActive on the owner whenever an owning screen is assigned.
        /// </summary>
        protected override void OnSetOwningScreen()
        {
            if (_owningScreen != null)
            {
                _owningScreen.AllKeysActive = true;
            }
        }

        /// <summary>
        /// Escape during a rename is checked before the base class, so it always cancels the edit.
        /// Other keys go to the base first, and anything it leaves goes to the name field, with
        /// Enter committing the rename. After Enter the method still returns false.
        /// </summary>
        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState,
            MouseState mouseState, GamePadState gamepad1State)
        {
            
            if (this._editFileNameNode != null && keyDown == Keys.Escape)
            {
                this.EndEditFileName(false);
                return true;
            }
            if (base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State))
            {
                return true;
            }
            
            if (this._editFileNameNode != null)
            {
                if (keyDown == Keys.Enter)
                {
                    this.EndEditFileName(true);
                }
                else
                {
                    return this._editFileNameNode.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State);
                }
            }
            
            return false;
        }

        /// <summary>
        /// A folder becomes the listed folder. A file is selected and then triggers GoButtonCmd
        /// through OnCommand, so the subclass's command (LoadGame in LoadGamePanel) runs at once.
        /// </summary>
        public void HandleSGFAction(SavedGameFile sgf)
        {
            if (sgf != null)
            {
                if (sgf._bIsDirectory)
                {
                    this.PathToEnumerate = sgf._fullFilePath;
                    EnumerateFiles();
                }
                else
                {
                        HandleSelectFile(sgf);
                        OnCommand(Point.Zero, GoButtonCmd, sgf, null);
                }
            }
        }

        /// <summary>
        /// With no eObject this is a plain click: it commits a rename in progress, or else opens
        /// the entry. With an eObject it is a drop of eSubject onto eObject, and only a file
        /// dropped on a folder does anything.
        /// </summary>
        public virtual void HandleSelectEntry(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            if (eObject == null)
            {
                if (this._editFileNameNode == null)
                {
                    SavedGameFile sgf = eSubject as SavedGameFile;
                    HandleSGFAction(sgf);
                }
                else
                {
                    this.EndEditFileName(true);
                }
                return;
            }

            SavedGameFile sourceFile = eSubject as SavedGameFile;
            SavedGameFile targetDir = eObject as SavedGameFile;

            // If moving a file to a new subdir, we finish on the first pass and update so we don't get 
            //   confused later
            if (sourceFile != null && !sourceFile._bIsDirectory && targetDir !=null && targetDir._bIsDirectory)
            {
                string sourceFileNameOnly = sourceFile._fileName;

                string targetDirString = targetDir._fullFilePath;

                // The file keeps its name in the target folder.
                string destFile = Path.Combine(targetDirString, sourceFileNameOnly);
                try
                {
                    File.Move(sourceFile._fullFilePath, destFile);
                }
                catch (IOException)
                {
                }
                // A failed move is ignored, such as when a file of that name is already in the
                // target, and the list is re-read either way.
                EnumerateFiles();
            }
        }

        /// <summary>
        /// Resume and Back close only this panel. SelectFile and EditSavedGameFile come from the
        /// list entries, and any other command goes to the base panel.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, NORRIREL.Elements.Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    Close(false);
                    break;
                case WPP.CommandID.SelectFile:
                    HandleSelectEntry(mousePt, CommandID, eSubject, eObject);
                    break;
                case WPP.CommandID.EditSavedGameFile:
                    HandleEditFile(eSubject, mousePt);
                    break;
                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }
        }
    }

    public class LoadGamePanel : FilePanel
    {
        /// <summary>
        /// Must be set before Device is assigned to start in the container's PBEM subfolder,
        /// because OnInitialDirectorySet runs when the device arrives.
        /// </summary>
        public bool InitForPBEM;

        public LoadGamePanel(WPP app)
            : base(app)
        {
            // Autosaves and Scenarios folders are listed when loading.
            _bAllowAutosaveInList = true;
        }

        protected override void OnInitialDirectorySet()
        {
            if (InitForPBEM)
            {
                PathToEnumerate = System.IO.Path.Combine(this._container.Path, "PBEM");    
            }
            else
            {
                base.OnInitialDirectorySet();
            }
        }

        protected override string TitleText
        {
            get { return "Load Game"; }
        }


        protected override string GoButtonText
        {
            get
            {
                return "Load";
            }
        }

        protected override WPP.CommandID GoButtonCmd
        {
            get { return WPP.CommandID.LoadGame; }
        }

        /// <summary>
        /// Does nothing without a selection. Otherwise it closes the whole panel stack first, then
        /// passes the entry's path, encryption flag and salt to the app; Close leaves _currentSGF
        /// set, so the path is still readable afterwards.
        /// </summary>
        protected void HandleLoadGame()
        {
            if (_currentSGF != null)
            {
                string pass = "";
                if (_currentSGF._isEncrypted)
                {
                    pass = "test";
                }
                Close(true);
                string pathToUse = this._currentSGF._fullFilePath;
                theApp.LoadLocalGame(pathToUse, _currentSGF._isEncrypted, pass, _currentSGF._salt);
            }
        }

        /// <summary>
        /// LoadGame arrives from HandleSGFAction when a file is clicked, and OnMenuOut runs before
        /// the load.
        /// </summary>
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject,
            NORRIREL.Elements.Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.LoadGame:
                    this.OnMenuOut();
                    HandleLoadGame();
                    break;
                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }
        }
    }
}
