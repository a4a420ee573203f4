/*
 * Drives the save-game dialog on top of the shared file panel: it picks the folder to list,
 * proposes a fresh file name, and puts that proposal and the current game's own file at the top of
 * the list. EnumerateFiles adds both entries after the base listing, so the current game's file,
 * when it lives in the listed folder, ends up first and selected. A name typed over the proposed
 * entry is kept in _newFileName so later listings reuse it. The Save command writes the game to
 * the selected entry's full path and closes; Back or Resume cancels, telling the app first for
 * PBEM games.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine 
{
    public class SaveGamePanel : FilePanel
    {
        /// <summary>
        /// Name the user gave the proposed, not-yet-existing entry; when non-empty it replaces the
        /// generated name in EnumerateFiles.
        /// </summary>
        protected string _newFileName = "";
        /// <summary>
        /// Folder of the active game's save file, refreshed as a side effect of each
        /// DoesCurrentGameHaveFileName call and empty when the game has no file name.
        /// </summary>
        public string CurrentGameFileDir;
        public SaveGamePanel(WPP app)
            : base(app)
        {
            // Keeps autosaves out of the head of the list: EnumerateFiles only adds the current
            // game's file there when this is true or the name lacks (Autosave).
            _bAllowAutosaveInList = false;
        }
        protected override string TitleText { get { return ("Save Game"); } }
        protected override string GoButtonText { get { return ("Save"); } }
        protected override WPP.CommandID GoButtonCmd { get { return (WPP.CommandID.SaveGame); } }

        /// <summary>
        /// Builds the prefix for PBEM save names. From an existing file name it keeps everything up
        /// to and including the first hyphen, e.g. Turn -04.wpp gives Turn -; without a hyphen it
        /// appends " -". With no file name it uses WPP PBEM plus the game name cut to 12
        /// characters.
        /// </summary>
        protected string GenerateNewPBEMSaveGameNameBase()
        {
            string sPBEMbase = "";
            if (theApp.ActiveGame.SaveGameFileName.Length > 0)
            {
                string sTemp = System.IO.Path.GetFileNameWithoutExtension(theApp.ActiveGame.SaveGameFileName);
                int idx = sTemp.IndexOf('-');
                if (idx != -1)
                {
                    sPBEMbase = sTemp.Substring(0, idx + 1);
                }
                else
                {
                    sPBEMbase = sTemp + " -";
                }
            }
            else
            {
                if (theApp.ActiveGame.name.Length <= 12)
                {
                    sPBEMbase = "WPP PBEM " + theApp.ActiveGame.name + " -";
                }
                else
                {
                    sPBEMbase = "WPP PBEM " + theApp.ActiveGame.name.Substring(0, 12) + " -";
                }
            }
            return (sPBEMbase);
        }

        /// <summary>
        /// Finds the first numbered name not in FileNamesInUse, trying 1 to 999. Ordinary games use
        /// the game name plus Game and plain digits (Alpha Game 1.wpp, then Alpha Game 2.wpp if
        /// that is taken); PBEM games use the hyphen prefix and two-digit numbers, e.g. Turn
        /// -01.wpp.
        /// </summary>
        protected string GenerateNewSavedGameName()
        {
            int iNum = 1;
            string sBase = theApp.ActiveGame.name + " Game ";
            string sName = sBase + "1";
            string frmt = "d";
            string sExt = ".wpp";
            if (theApp.ActiveGame.PBEM_Game)
            {
                sBase = GenerateNewPBEMSaveGameNameBase();
                frmt = "d2";
                sExt = ".wpp";
            }
            bool bFoundName = false;
            while (!bFoundName && iNum < 1000)
            {
                sName = sBase + iNum.ToString(frmt) + sExt;
                if (!FileNamesInUse.Contains(sName))
                {
                    bFoundName = true;
                }
                else
                {
                    iNum++;
                }
            }
            // When every number from 1 to 999 is taken, the result is the base followed by 1, with
            // no extension added.
            if (!bFoundName)
            {
                sName = sBase + "1";
            }
            return (sName);
        }
        protected override void CreateSavedGamesFileList()
        {
            base.CreateSavedGamesFileList();
        }
        /// <summary>
        /// Accepts a directory only if it is non-empty and contains none of the substrings AppData,
        /// temp or Temp; the match is case-sensitive, so other spellings pass.
        /// </summary>
        protected bool IsWritableDir(string path)
        {
            bool res = false;
            if ((path.Length > 0) && !path.Contains("AppData") && !path.Contains("temp")
                && !path.Contains("Temp"))
            {
                res = true;
            }
            return (res);
        }
        /// <summary>
        /// Lists the current save file's folder when it passes IsWritableDir, otherwise the PBEM
        /// subfolder of the container path for PBEM games or the container path itself.
        /// </summary>
        protected override void OnInitialDirectorySet()
        {
            if (DoesCurrentGameHaveFileName())
            {
                if (IsWritableDir(CurrentGameFileDir))
                {
                    PathToEnumerate = CurrentGameFileDir;
                    return;
                }
            }
            if (theApp.ActiveGame.PBEM_Game)
            {
                string subdir = "PBEM";
                string PBEMDir = Path.Combine(_container.Path, subdir);
                PathToEnumerate = PBEMDir;
            }
            else
            {
                PathToEnumerate = _container.Path;
            }
        }
        /// <summary>
        /// Besides answering, resets CurrentGameFileDir and fills it from the save file's full
        /// path; callers read that field right after this call.
        /// </summary>
        protected bool DoesCurrentGameHaveFileName()
        {
            bool bHas = false;
            CurrentGameFileDir = "";
            GameNode gTemp = theApp.ActiveGame;
            if (gTemp != null && gTemp.SaveGameFileName != "")
            {
                CurrentGameFileDir = Path.GetDirectoryName(gTemp.SaveGameFileFullPath);
                bHas = true;
            }
            return (bHas);
        }
        /// <summary>
        /// Moves the entry whose full path matches exactly to index 0 and flags it as the current
        /// game, or inserts a new unflagged SavedGameFile at index 0 when none matches; of two
        /// calls, the later path ends first.
        /// </summary>
        protected void AddFileNameToListAtHead(string sFullPath)
        {
            if (_fileListPanel != null)
            {
                if (_fileListPanel._savedGames != null)
                {
                    SavedGameFile sgf = null;
                    foreach (SavedGameFile sgf2 in _fileListPanel._savedGames)
                    {
                        if (sgf2._fullFilePath == sFullPath)
                        {
                            sgf = sgf2;
                            sgf.bCurrentGame = true;
                            break;
                        }
                    }
                    if (sgf != null)
                    {
                        _fileListPanel._savedGames.Remove(sgf);
                    }
                    else
                    {
                        sgf = new SavedGameFile(sFullPath);
                    }
                    _fileListPanel._savedGames.Insert(0, sgf);
                }
            }
        }
        protected override void FinishRenameFile(SavedGameFile sgf, string sNewFullPath)
        {
            // Only a rename of the proposed entry (no file on disk, not a directory) is
            // remembered, so the chosen name survives later re-enumerations.
            if (!sgf.bExists && !sgf._bIsDirectory)
            {
                _newFileName = Path.GetFileName(sNewFullPath);
            }
            base.FinishRenameFile(sgf, sNewFullPath);
        }
        protected override void EnumerateFiles()
        {
            base.EnumerateFiles();
            if (_container != null)
            {
                string gameName;
                if (_newFileName.Length > 0)
                {
                    gameName = _newFileName;
                }
                else
                {
                    gameName = GenerateNewSavedGameName();
                }
                // The proposed new file goes to the head first; the current game's file, if added
                // afterwards, is inserted before it and ends at index 0.
                string newFullPath = Path.Combine(PathToEnumerate, gameName);
                AddFileNameToListAtHead(newFullPath);
                if (DoesCurrentGameHaveFileName())
                {
                    if (_bAllowAutosaveInList || !theApp.ActiveGame.SaveGameFileName.Contains("(Autosave)"))
                    {
                        // Exact string comparison; the current file joins the head only when it
                        // lies in the folder being listed.
                        if (CurrentGameFileDir == PathToEnumerate)
                        {
                            gameName = theApp.ActiveGame.SaveGameFileName;
                            newFullPath = Path.Combine(PathToEnumerate, gameName);
                            AddFileNameToListAtHead(newFullPath);
                        }
                    }
                }
                _fileListPanel.RecalcList();
                // Index 0 is the current game's file when it was added, otherwise the proposed new
                // name.
                SetSelection(0);
            }            
        }
        protected override void CreateFileListPanel()
        {
            _fileListPanel = new FileListPanel(theApp);
            _fileListPanel.Position = new Point(10, 10);
            _fileListPanel.IsModal = false;
            _fileListPanel.Title = "Save Game";
            // The list panel must exist and be initialized before EnumerateFiles, which fills and
            // recalculates it.
            _fileListPanel.Initialize();
            _fileListPanel.OwningScreen = this;
            EnumerateFiles();
        }

        protected override void HandleSelectSavedGameFile(SavedGameFile sgf)
        {
            base.HandleSelectSavedGameFile(sgf);
        }
        #region SaveCurrentGame
        protected void HandleSaveGame()
        {
            // A new name and an overwrite of an existing file both save through the selected
            // entry's full path.
            string fname = _currentSGF._fullFilePath;
            theApp.SaveCurrentGame(fname);
            Close(true);
        }
        #endregion

        protected void OnCancel()
        {
            // For PBEM games the app is told the save was abandoned before the dialog closes with
            // false.
            if (theApp.ActiveGame.PBEM_Game)
            {
                theApp.CancelSavePBEMGame();
            }
            Close(false);
        }
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.SaveGame:
                    OnMenuOut();
                    HandleSaveGame();
                    break;
                case WPP.CommandID.Resume:
                case WPP.CommandID.Back:
                    OnCancel();
                    break;
                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }
        }
    }
}
