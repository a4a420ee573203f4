/*
 * Describes one entry in the saved-game browser, either a save file or a directory. The file
 * constructor records the file's name, extension and time, then parses only the root element of
 * the save to read its turn, side, play type, scenario and PBEM details. DisplayFileName returns a
 * special name when one is set, otherwise the scenario name for scenario files, and otherwise the
 * plain file name.
 */
using System;
using System.Linq;
using System.IO;
using NORRIREL.Elements;
using NORRIREL.Parser;

namespace NORRIREL.Engine
{
    public class SavedGameFile : NORRIREL.Elements.Element
    {
        /// <summary>
        /// True only when the path was found on disk.
        /// </summary>
        public bool bExists;
        public bool bCurrentGame;

        public bool _bIsDirectory;
        public bool _bIsSpecialFileName;

        protected string _useSpecialDisplayFilename;
        public string _fullFilePath;
        public string _fileName;
        public string _ext;
       
        /// <summary>
        /// Turn number read from the save; it stays 0 when the file is missing or its root is not a
        /// GameNode.
        /// </summary>
        public uint _turnNo;
        public String _turnDisplay; 

        public DateTime _filetime;
        
        public NORRIREL.Elements.GameNode.PlayType _playType;
        public String _ScenarioName;
        public bool _isScenario;
        public sides _sideCanOpen; // For PBEM game only
        public Boolean _isEncrypted;  // PBEM games only
        public int _salt; // PBEM games only

        public SavedGameFile()
            : base("savegamefile")
        {
            bExists = false;
        }

        public SavedGameFile(String sFullFileName)
            : base("savegamefile")
        {
            // Any exception during reading is swallowed, so a bad file still gives an entry,
            // keeping whatever fields were set before the failure.
            try
            {
                this._fullFilePath = sFullFileName;
                // The displayed name is the file name without its extension.
                this.DisplayFileName = Path.GetFileNameWithoutExtension(sFullFileName);
                this._ext = System.IO.Path.GetExtension(this._fullFilePath);
                FileInfo fi = new FileInfo(sFullFileName);
                if (fi != null && fi.Exists)
                {
                    bExists = true;
                    _filetime = fi.LastWriteTime;
                    // read turn, playtype,scenario, difficulty from save file
                    TagFactory tf = new TagFactory();
                    // The file is opened with FileShare.ReadWrite, so it can be read even while
                    // another handle has it open for writing.
                    FileStream fs = File.Open(sFullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Only the root element is parsed, which is enough to read the game metadata
                    // without loading the whole save.
                    Element e = tf.PartialParseRootOnly(fs);
                    fs.Close();
                    fs.Dispose();
                    // Any other kind of root leaves turn 0 and the remaining metadata at their
                    // defaults.
                    if (e is GameNode)
                    {
                        GameNode gn = e as GameNode;
                        this._turnNo = gn.turn;
                        this._turnDisplay = gn.DateDisplay();
                        this._side = gn.side;
                        this._playType = gn.playType;
                        this._isScenario = gn._scenarioFile;
                        this._ScenarioName = gn.name;
                        this._isEncrypted = gn.PBEM_Game;
                        this._sideCanOpen = gn.PBEM_SideCanOpen;
                        this._salt = gn.Salt;
                    }
                    else
                    {
                        this._turnNo = 0;
                    }
                }
                else
                {
                    _turnNo = 0;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Directory entry: the name is shown in square brackets and no game data is read.
        /// </summary>
        public SavedGameFile(String sFullFileName, bool bIsDirectory)
            : base("savegamefile")
        {
            this._bIsDirectory = true;
            this._fullFilePath = sFullFileName;
            this.DisplayFileName = "[" + Path.GetFileNameWithoutExtension(sFullFileName) + "]";
            this._ext = System.IO.Path.GetExtension(this._fullFilePath);
            FileInfo fi = new FileInfo(sFullFileName);
            if (fi != null && fi.Exists)
            {
                bExists = true;
            }
            else
            {
                _turnNo = 0;
            }

        }
        public String UseSpecialDisplayFilename
        {
            get
            {
                return this._useSpecialDisplayFilename;
            }
            set
            {
                this._useSpecialDisplayFilename = value;
                // Any non-empty value turns the special name on, and an empty string turns it off.
                this._bIsSpecialFileName = (this._useSpecialDisplayFilename.Length > 0);
            }
        }
        public String DisplayFileName
        {
            get
            {
                // Priority order: special name first, then the scenario name for scenario files,
                // then the file name. The setter only writes _fileName, so for a scenario file the
                // getter may not return the value that was set.
                if (this._bIsSpecialFileName)
                    return this.UseSpecialDisplayFilename;

                if (this._isScenario)
                    return this._ScenarioName;
                return this._fileName;
            }
            set { this._fileName = value; }
        }
    }
}
