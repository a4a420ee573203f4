/*
 * Handles game loading, network messages and asset lookup. Incoming messages become game elements
 * through small Read*FromStream helpers that parse with a TagFactory and close the stream, and
 * Add* and Begin* methods attach the results to the resolution step named by a sequence ID or to
 * the current step. Game files load through LoadGameFromStream, after which FinishLoadLocalGame or
 * LoadNetworkGame set PlayAs, the mode and the map view. The network role is defined only by
 * whether _netServer or _netClient is non-null, and the NetClient getter creates a client on first
 * use, which by itself makes IsNetClient true. New network and PBEM games follow one sequence:
 * show the splash, load a scenario, set the side and play type, prepare the game, then show the
 * map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using NORRIREL.NetPlay;
using NORRIREL.NetPlay.NetLib;
using NORRIREL.Parser;

namespace NORRIREL
{
    public partial class WPP : Microsoft.Xna.Framework.Game  
    {
        /// <summary>
        /// Like the other Read*FromStream helpers, this takes ownership of the stream and closes it
        /// after parsing; a parse result of another type gives null.
        /// </summary>
        public OOB ReadOOBFromStream(Stream stream)
        {
            OOB oobToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                oobToReturn = elem as OOB;
            }
            return oobToReturn;
        }

        /// <summary>
        /// reads the provided OOB stream and replaces the specified 
        /// side's OOB with the newly loaded one, re-initializing the
        /// element tree
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="sideToReplace"></param>
        /// <returns></returns>
        public bool ReplaceOOBWithOOBFromStream(Stream stream, sides sideToReplace)
        {
            // The stream is consumed before the checks, so it is closed even when false is
            // returned. _activeGame must be non-null.
            OOB newOOB = ReadOOBFromStream(stream);
            OOB oldOOB = _activeGame.GetOOB(sideToReplace);
            if (newOOB != null && oldOOB != null)
            {
                // The old tree is flagged, disconnected and removed before the new one is added;
                // PostProcess on the new tree runs with _inPostProcess set, and the new tree is
                // flagged afterwards.
                oldOOB.FlagTree(1);
                oldOOB.DisconnectFromTree();
                _activeGame.RemoveChild(oldOOB);
                _activeGame.AddChild(newOOB);
                newOOB._inPostProcess = true;
                newOOB.PostProcess();
                newOOB._inPostProcess = false;
                newOOB.FlagTree(2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no current step or the step has no location.
        /// </summary>
        protected Location GetLocFromCurResStep()
        {
            ResolutionStep curRes = _activeGame.CurStep;
            if (curRes != null)
            {
                Location loc = curRes._location;
                if (loc != null)
                {
                    return loc;
                }
            }
            return null;
        }

        /// <summary>
        /// Clears all air squadrons at the current step's location; nothing happens when there is
        /// no step or no location.
        /// </summary>
        public void BeginReceiveAirSquadrons()
        {
            ResolutionStep curRes = _activeGame.CurStep;
            if (curRes != null)
            {
                Location loc = curRes._location;
                if (loc != null)
                {
                    loc.ClearAllAirSquadrons();
                }
            }
        }

        /// <summary>
        /// Same parse-and-close pattern as ReadOOBFromStream.
        /// </summary>
        public AirSquadronList ReadAirSquadronListFromStream(Stream stream)
        {
            AirSquadronList listToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                listToReturn = elem as AirSquadronList;
            }
            return listToReturn;
        }

        public AirSquadron ReadAirSquadronFromStream(Stream stream)
        {
            AirSquadron squadronToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                squadronToReturn = elem as AirSquadron;
            }
            return squadronToReturn;
        }

        /// <summary>
        /// Only a ResolveASPBattle step found by seqID accepts the list, which it stores as
        /// _clientASL. Any other step type, an unknown ID or a failed parse returns false, and the
        /// stream is consumed before the lookup either way.
        /// </summary>
        public bool AddAirSquadronFromStream(Stream stream, uint seqID)
        {
            bool bAdded = false;
            AirSquadronList asl = ReadAirSquadronListFromStream(stream);
            if (asl != null)
            {
                ResolutionStep curRes = ActiveGame.GetClientResStep(seqID);
                if (curRes != null && curRes as ResolveASPBattle != null)
                {
                    ResolveASPBattle aspBattle = curRes as ResolveASPBattle;
                    if (aspBattle != null)
                    {
                        aspBattle._clientASL = asl;
                        bAdded = true;
                    }
                }
            }
            return bAdded;
        }

        /// <summary>
        /// Uses the text parser instead of the binary parser that the other readers use.
        /// </summary>
        public TaskForce ReadNewTaskForceFromStream(Stream stream)
        {
            TaskForce tfToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.Parse(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                tfToReturn = elem as TaskForce;
            }
            return tfToReturn;
        }

        /// <summary>
        /// The task force reads itself from the stream against ActiveGame. On a network client in
        /// Resolution mode, its ships are then removed from the current location's Allied or
        /// Japanese present list, chosen by its side; any other side skips that step. The return
        /// value reflects only whether the read succeeded.
        /// </summary>
        public bool AddNewTaskForceFromStream(Stream stream)
        {
            TaskForce newTF = new TaskForce();
            bool bRead = newTF.ReadContainedFromStream(stream, ActiveGame);
            if (bRead && IsNetClient && CurMode == Mode.Resolution && _activeGame != null)
            {
                ResolutionStep curRes = _activeGame.CurStep;
                if (curRes != null)
                {
                    Location loc = curRes._location;
                    if (loc != null)
                    {
                        IList<Ship> shipsPresent = null;
                        if (newTF._side == sides.Allies)
                        {
                            shipsPresent = loc.AlliedShipsPresent;
                        }
                        else if (newTF._side == sides.Japan)
                        {
                            shipsPresent = loc.JapaneseShipsPresent;
                        }
                        // This assignment compiles because TaskForce is itself an IList<Ship>.
                        IList<Ship> tfShips = newTF;
                        if (shipsPresent != null && tfShips != null)
                        {
                            foreach (Ship ship in tfShips)
                            {
                                shipsPresent.Remove(ship);
                            }
                        }
                    }
                }
            }
            return bRead;
        }

        public BattleList ReadBattleListFromStream(Stream stream)
        {
            BattleList listToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                listToReturn = elem as BattleList;
            }
            return listToReturn;
        }

        /// <summary>
        /// Attaches the battle list to the step found by seqID rather than to the current step; the
        /// stream is read even when no such step exists.
        /// </summary>
        public bool AddBattleFromStream(Stream stream, uint seqID)
        {
            bool bAdded = false;
            ResolutionStep curRes = _activeGame.GetClientResStep(seqID);
            BattleList battles = ReadBattleListFromStream(stream);
            if (battles != null && curRes != null)
            {
                curRes.SetClientBattleList(battles, seqID);
                bAdded = true;
            }
            return bAdded;
        }

        /// <summary>
        /// Resets the battle-receive counters, starts stopwatch1 without resetting its elapsed
        /// time, and empties the target step's battle list.
        /// </summary>
        public void BeginReceiveBattles(uint seqID)
        {
            lTotalReceiveBattles = 0;
            lTotalReadAndParseBattles = 0;
            stopwatch1.Start();
            ResolutionStep curRes = _activeGame.GetClientResStep(seqID);
            if (curRes != null)
            {
                curRes.ClearBattleList();
            }
        }

        public Battle ReadBattleFromStream(Stream stream)
        {
            Battle battleToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                battleToReturn = elem as Battle;
            }
            return battleToReturn;
        }

        /// <summary>
        /// IsNetClient is checked before NetClient is touched, because that getter would otherwise
        /// create a client.
        /// </summary>
        public void SendTFReactionMove(TaskForce tf)
        {
            if (tf != null)
            {
                if (IsNetClient)
                {
                    NetClient.SendTFResponseMsg(tf);
                }
                else if (IsNetHost)
                {
                    NetServer.SendTFResponseMsg(tf);
                }
            }
        }

        /// <summary>
        /// Message layout: the gaining location's ID as a ushort, then one ushort pair (losing
        /// location ID, plane count) per AddToSendLBAConcentrate call, then a ushort 0. Gaining
        /// location 12 with losses (5, 3) and (7, 2) writes 12, 5, 3, 7, 2, 0, twelve bytes. Calls
        /// must go Start, Add, Send, and a second Start discards any unsent message.
        /// </summary>
        public void StartSendLBAConcentrate(Location locGain)
        {
            if (locGain != null)
            {
                LBAConcentrateStream = new MemoryStream();
                LBAConcentrateWriter = new BinaryWriter(LBAConcentrateStream);
                LBAConcentrateWriter.Write((ushort)locGain.ID);
            }
        }

        /// <summary>
        /// Skipped when no message is open, the location is null or the count is 0, so zero-plane
        /// entries never reach the message.
        /// </summary>
        public void AddToSendLBAConcentrate(Location locLose, ushort numPlanes)
        {
            if (LBAConcentrateWriter != null && locLose != null && numPlanes > 0)
            {
                LBAConcentrateWriter.Write((ushort)locLose.ID);
                LBAConcentrateWriter.Write(numPlanes);
            }
        }

        /// <summary>
        /// Appends the terminating 0 and sends through whichever role exists; with neither role the
        /// message is dropped. Both fields are cleared afterwards, so the next message needs a new
        /// StartSendLBAConcentrate.
        /// </summary>
        public void SendLBAConcentrate()
        {
            if (LBAConcentrateStream != null)
            {
                LBAConcentrateWriter.Write((ushort)0);
                if (IsNetClient)
                {
                    NetClient.SendLBAConcentrateMsg(LBAConcentrateStream);
                }
                else if (IsNetHost)
                {
                    NetServer.SendLBAConcentrateMsg(LBAConcentrateStream);
                }
                LBAConcentrateWriter = null;
                LBAConcentrateStream = null;
            }
        }

        /// <summary>
        /// Same parse-and-close pattern as the other readers.
        /// </summary>
        public ResolutionStep ReadResolutionStepFromStream(Stream stream)
        {
            ResolutionStep stepToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                stepToReturn = elem as ResolutionStep;
            }
            return stepToReturn;
        }

        /// <summary>
        /// Accepted only on a client that is waiting for or processing a result step; otherwise the
        /// stream is left unread and false is returned. An accepted step has its sides flipped, is
        /// bound to the active game and is post-processed before it is queued.
        /// </summary>
        public bool AddClientResolutionStep(Stream stream)
        {
            bool bAdded = false;
            if (IsNetClient)
            {
                if (NetClient.NetState == NetworkClientState.WaitingForResultStep ||
                    NetClient.NetState == NetworkClientState.ProcessingResultStep)
                {
                    ResolutionStep newStep = ReadResolutionStepFromStream(stream);
                    if (newStep != null)
                    {
                        newStep.FlipSides();
                        newStep._gameNode = _activeGame;
                        newStep.PostProcess();
                        _activeGame.NetClientAddResolutionStep(newStep);
                        bAdded = true;
                    }
                }
            }
            return bAdded;
        }

        /// <summary>
        /// Unencrypted load with no password and salt 0.
        /// </summary>
        public GameNode LoadGameFromStream(Stream stream)
        {
            return LoadGameFromStream(stream, false, null, 0);
        }

        /// <summary>
        /// Clears the wrong-password flag first, so a value from an earlier attempt is not reused.
        /// This overload leaves the stream open for the caller to close.
        /// </summary>
        public GameNode LoadGameFromStream(Stream stream, bool bIsEncrypted, string pass, int salt)
        {
            _invalidPasswordForEncryptedFile = false;
            GameNode gameToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = null;
            if (bIsEncrypted)
            {
                elem = parser.ParseEncryptedGame(stream, pass, salt);
            }
            else
            {
                elem = parser.Parse(stream);
            }
            if (elem != null)
            {
                try
                {
                    gameToReturn = elem as GameNode;
                    if (bIsEncrypted)
                    {
                        // An encrypted file wraps the game: the embedded node is detached from its
                        // wrapper and used instead, and its playing side becomes the side allowed
                        // to open the file.
                        GameNode embedded = gameToReturn.FindEmbeddedGameNode();
                        if (embedded != null)
                        {
                            embedded.parent = null;
                            gameToReturn = embedded;
                            embedded.PlayingSide = embedded.PBEM_SideCanOpen;
                        }
                    }
                    // Scenario files are only post-processed here; PrepForPlay and IniializeLSTs
                    // run later, when a new game is started from them.
                    gameToReturn.PostProcess();
                    if (!gameToReturn._scenarioFile)
                    {
                        gameToReturn.PrepForPlay();
                        gameToReturn.IniializeLSTs();
                    }
                    gameToReturn.theApp = this;
                    gameToReturn.AssignIDsToElmentTree();
                }
                catch (Exception)
                {
                    // Any failure while preparing, including an element that is not a GameNode,
                    // yields null with the password flag still false, which LoadLocalGame reports
                    // as a corrupt file.
                    gameToReturn = null;
                }
            }
            else
            {
                // Only a failed parse can report a wrong password.
                _invalidPasswordForEncryptedFile = parser._invalidPassword;
            }
            return gameToReturn;
        }

        /// <summary>
        /// Loads a game sent over the network: it is parsed from binary, post-processed and
        /// prepared. Unlike LoadGameFromStream, this closes the stream and does not assign element
        /// IDs.
        /// </summary>
        public GameNode LoadGameFromBinaryStream(Stream stream)
        {
            GameNode gameToReturn = null;
            TagFactory parser = new TagFactory();
            Element elem = parser.ParseBinaryStream(stream);
            stream.Close();
            stream.Dispose();
            if (elem != null)
            {
                gameToReturn = elem as GameNode;
                gameToReturn.PostProcess();
                gameToReturn.theApp = this;
                gameToReturn.PrepForPlay();
            }
            return gameToReturn;
        }

        /// <summary>
        /// Round-trips the active game through a binary write and parse and replaces it with the
        /// copy; the old game object is dropped.
        /// </summary>
        public void LoadLocalGameTest()
        {
            if (_activeGame != null)
            {
                MemoryStream memStream = new MemoryStream();
                _activeGame.WriteToBinaryStream(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                TagFactory parser = new TagFactory();
                Element elem = parser.ParseBinaryStream(memStream);
                if (elem != null)
                {
                    elem.PostProcess();
                    _activeGame = elem as GameNode;
                    _activeGame.theApp = this;
                    _activeGame.PrepForPlay();
                    _activeGame.AssignIDsToElmentTree();
                }
            }
        }

        /// <summary>
        /// Needs _activeGame set. A scenario opens the new-game menu with the scenario preselected
        /// instead of starting play; a saved game restores PlayAs and the mode, and a saved
        /// network-host game starts the server again and shows the host panel.
        /// </summary>
        protected void FinishLoadLocalGame(string sFullPath)
        {
            _activeGame.SaveGameFileName = Path.GetFileName(sFullPath);
            _activeGame.SaveGameFileFullPath = sFullPath;

            if (_activeGame._scenarioFile)
            {
                NewGameMenu ngm = new NewGameMenu(this);
                ngm._scenarioToPlay = _activeGame;
                ngm.DimBackground = true;
                ngm.Initialize();
                if (curState != null)
                {
                    curState.OpenStackedPanel(ngm);
                }
            }
            else
            {
                PlayAs = _activeGame.PlayingSide;
                SetSoundCuesForSide();
                SetModeFromActiveGame();

                if (_activeGame.playType == GameNode.PlayType.networkHost)
                {
                    StartGameServer();
                    HostNetGamePanel hngp = new HostNetGamePanel(this);
                    hngp.Initialize();
                    if (curState != null)
                    {
                        curState.OpenStackedPanel(hngp);
                    }
                }
                else if (curState != null && curState as MapBoard != null)
                {
                    // If the map is already current it only lays itself out again; otherwise the
                    // map is shown with the begin-turn message.
                    curState.Resize();
                }
                else
                {
                    ShowMainMap(true);
                }
            }
        }

        /// <summary>
        /// Drops the cached map so a fresh MapBoard is built, shows the splash during the load, and
        /// opens the file with FileShare.ReadWrite so other processes may keep it open. A missing
        /// file makes File.Open throw out of this method.
        /// </summary>
        public void LoadLocalGame(string sFullPath, bool bIsEncrypted, string pass, int salt)
        {
            _mapState = null;
            SetCurrentState(splash);

            FileStream stream = File.Open(sFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            bool bTryLoad = true;
            string password = pass;
            while (bTryLoad)
            {
                // Each attempt rewinds the stream, since an earlier parse may have moved its
                // position.
                stream.Seek(0, SeekOrigin.Begin);
                _activeGame = LoadGameFromStream(stream, bIsEncrypted, password, salt);
                // bTryLoad is cleared at the start of each pass, so the body runs once: success
                // finishes the load, a corrupt file shows an error panel, and a wrong password
                // ends the call with _activeGame null and no panel opened.
                bTryLoad = false;
                if (_activeGame != null)
                {
                    FinishLoadLocalGame(sFullPath);
                    bTryLoad = false;
                }
                else if (curState != null)
                {
                    if (_invalidPasswordForEncryptedFile)
                    {
                        password = pass;
                    }
                    else
                    {
                        string errText = "Unable to open " + sFullPath + ".  The file is either corrupt or not a valid War Plan Pacific game file.";
                        ErrorMsg errPanel = new ErrorMsg(this, errText);
                        errPanel.Initialize();
                        curState.OpenStackedPanel(errPanel);
                        bTryLoad = false;
                    }
                }
            }
            stream.Close();
            stream.Dispose();
        }

        /// <summary>
        /// Loads a game sent by the host. PlayAs must already hold the side set by
        /// PlayAsReceivedFromHost, because it becomes the game's playing side.
        /// </summary>
        public void LoadNetworkGame(MemoryStream memStream, bool bShowStartMsg)
        {
            _mapState = null;
            SetCurrentState(splash);

            _activeGame = LoadGameFromBinaryStream(memStream);
            if (_activeGame != null)
            {
                _activeGame.PlayingSide = PlayAs;
                _activeGame.playType = GameNode.PlayType.networkClient;
                SetSoundCuesForSide();
                SetModeFromActiveGame();
                ShowMainMap(bShowStartMsg);
                if (curState != null && curState as MapBoard != null)
                {
                    curState.Resize();
                }
            }
        }

        /// <summary>
        /// Only requests a storage device; the folder checks run later, when Update sees the
        /// request complete and ReturnStorageForGame finds no panel, autosave or autoload waiting.
        /// </summary>
        protected void ValidateScenarioDir()
        {
            GetStorageForGame();
        }

        /// <summary>
        /// makes sure the scenario folder exists in the storage container,
        /// copying the default scenarios into it when it's created
        /// </summary>
        /// <param name="device"></param>
        protected void EnsureScenarioDir(Microsoft.Xna.Framework.Storage.StorageDevice device)
        {
            if (device != null)
            {
                Microsoft.Xna.Framework.Storage.StorageContainer container = device.OpenContainer("WarPlanPacific");

                string subdir = "Scenarios";

                string directory = Path.Combine(container.Path, subdir);
                // Default scenarios are copied only when the folder is created; if the folder
                // already exists, deleted scenario files are not restored.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);

                    // The source files come from content/Scenarios under the working-directory
                    // prefix.
                    string sourcePath = overrideWorkingDir + @"content/Scenarios/standard.xml";
                    string destPath = Path.Combine(directory, "standard.xml");
                    File.Copy(sourcePath, destPath);

                    sourcePath = overrideWorkingDir + @"content/Scenarios/AfterInfamy.xml";
                    destPath = Path.Combine(directory, "AfterInfamy.xml");
                    File.Copy(sourcePath, destPath);

                    sourcePath = overrideWorkingDir + @"content/Scenarios/NoSleep.xml";
                    destPath = Path.Combine(directory, "NoSleep.xml");
                    File.Copy(sourcePath, destPath);
                }

                container.Dispose();
            }
        }

        /// <summary>
        /// makes sure the PBEM folder exists in the storage container
        /// </summary>
        /// <param name="device"></param>
        protected void EnsurePBEMDir(Microsoft.Xna.Framework.Storage.StorageDevice device)
        {
            if (device != null)
            {
                Microsoft.Xna.Framework.Storage.StorageContainer container = device.OpenContainer("WarPlanPacific");

                string subdir = "PBEM";

                string directory = Path.Combine(container.Path, subdir);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                container.Dispose();
            }
        }

        /// <summary>
        /// prepares the wrapupturn state and switches to it
        /// </summary>
        public void StartResolutionMode()
        {
            _curReplayLoc = null;
            // The setter also marks the active game as being in resolution.
            CurMode = Mode.Resolution;
        }
        /// <summary>
        /// prepares the reaction mode state and switches to it
        /// </summary>
        public void StartReactionMode()
        {
            CurMode = Mode.Reaction;
        }
        /// <summary>
        /// exits the game, saving any changed user settings
        /// </summary>
        public void ExitGame()
        {
            // Disconnects any network role before saving settings and exiting.
            AbandonGame();

            // Settings are written only when marked dirty.
            if (_currentUserSettings != null && _currentUserSettings._bDirty)
            {
                SaveUserSettings();
            }

            Exit();
        }

        /// <summary>
        /// returns the game's content manager, to allow other States to
        /// load and unload content as they need it
        /// </summary>
        public ContentManager GameContent
        {
            get
            {
                return content;
            }
        }

        /// <summary>
        /// returns the game's graphics manager, to allow other states to
        /// setup appropriate font format settings
        /// </summary>
        public GraphicsDeviceManager GraphicsManager
        {
            get { return graphics; }
        }

        /// <summary>
        /// Null at the menu.
        /// </summary>
        public GameNode ActiveGame
        {
            get { return _activeGame; }
        }

        /// <summary>
        /// Returns Japan whenever PlayAs is not Japan, including Both and None.
        /// </summary>
        public sides OtherSide
        {
            get
            {
                if (PlayAs == sides.Japan)
                {
                    return sides.Allies;
                }
                return sides.Japan;
            }
        }


        /// <summary>
        /// returns true if the provided side is being played locally
        /// </summary>
        /// <param name="sideToCheck"></param>
        /// <returns></returns>
        public bool IsPlayingSide(sides sideToCheck)
        {
            // Both counts as every side except None: with PlayAs Both, Japan gives true and None
            // gives false.
            return ((sideToCheck == PlayAs) || ((PlayAs == sides.Both) && (sideToCheck != sides.None)));
        }

        /// <summary>
        /// returns a control flag texture based on the provided nationality
        /// </summary>
        /// <param name="nat"></param>
        /// <returns></returns>
        public Texture2D GetControlFlagTextureByNationality(nationality nat)
        {
            Texture2D texToReturn;

            // ContentManager.Load returns the already loaded asset on repeat calls for the same
            // name; nationalities without a case give null.
            switch (nat)
            {
                case nationality.USN:
                    texToReturn = content.Load<Texture2D>(@"Content\Battleboard\USNControlFlag");
                    break;
                case nationality.RN:
                    texToReturn = content.Load<Texture2D>(@"Content\Battleboard\RNControlFlag");
                    break;
                case nationality.RAN:
                    texToReturn = content.Load<Texture2D>(@"Content\Battleboard\RANControlFlag");
                    break;
                case nationality.DN:
                    texToReturn = content.Load<Texture2D>(@"Content\Battleboard\DNControlFlag");
                    break;
                case nationality.MIXED:
                    texToReturn = content.Load<Texture2D>(@"Content\Battleboard\AlliedControlFlag");
                    break;
                case nationality.IJN:
                    texToReturn = content.Load<Texture2D>(@"Content\Battleboard\IJNControlFlag");
                    break;
                default:
                    texToReturn = null;
                    break;
            }
            return texToReturn;
        }


        /// <summary>
        /// Lazily created texture caches, keyed by the exact asset name passed in.
        /// </summary>
        protected Hashtable MapText;
        protected Hashtable AircraftTextures;

        /// <summary>
        /// returns the map texture name, to allow flyover text on the map, looks in the hash
        /// MapText for a loaded texture, and will load it from content if it doesn't exist.
        /// </summary>
        /// <param name="mapTextString"></param>
        /// <returns></returns>
        public Texture2D GetMapTextTexture2D(string mapTextString)
        {
            if (MapText == null)
            {
                MapText = new Hashtable();
            }

            Texture2D textureToReturn = null;

            // A name not yet cached is loaded and added; content.Load throws for an unknown asset,
            // in which case nothing is added.
            if (MapText.ContainsKey(mapTextString))
            {
                textureToReturn = MapText[mapTextString] as Texture2D;
            }
            else
            {
                textureToReturn = content.Load<Texture2D>(mapTextString);
                if (textureToReturn != null)
                {
                    MapText.Add(mapTextString, textureToReturn);
                }
            }
            return textureToReturn;
        }

        public Texture2D GetAircraftTexture2D(string textureName)
        {
            if (AircraftTextures == null)
            {
                AircraftTextures = new Hashtable();
            }
            Texture2D textureToReturn = null;

            // A null name falls back to the Zero aircraft asset, which is then cached under that
            // path.
            if (textureName == null)
            {
                textureName = @"Content\Aircraft\Zero";
            }

            if (AircraftTextures.ContainsKey(textureName))
            {
                textureToReturn = AircraftTextures[textureName] as Texture2D;
            }
            else
            {
                textureToReturn = content.Load<Texture2D>(textureName);
                if (textureToReturn != null)
                {
                    AircraftTextures.Add(textureName, textureToReturn);
                }
            }
            return textureToReturn;
        }

        /// <summary>
        /// returns the blue gradient texture used on the replay view
        /// </summary>
        protected Texture2D _blueGradient1Texture;
        /// <summary>
        /// Loaded on first use through the shared ContentManager.
        /// </summary>
        public Texture2D BlueGradient1Texture
        {
            get
            {
                if (_blueGradient1Texture == null)
                {
                    _blueGradient1Texture = content.Load<Texture2D>(@"Content\Backgrounds\BlueGradient1");
                }

                return _blueGradient1Texture;
            }
        }


        /// <summary>
        /// Asks for confirmation when the game has unsaved changes, or whenever any network role is
        /// active even if nothing changed.
        /// </summary>
        public bool ShouldAskToAbandon()
        {
            if (ActiveGame != null && ActiveGame.unsaved)
            {
                return true;
            }
            else if (IsNetGame)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// called when a new scenario is selected from the 
        /// main menu -- abandons any current games in progress
        /// and any connections/network games
        /// </summary>
        public void AbandonGame()
        {
            // Both roles are disconnected and dropped, so IsNetGame is false afterwards. The game
            // object stays; only its unsaved mark is cleared, so ShouldAskToAbandon then returns
            // false.
            if (this.IsNetGame)
            {
                if (NetServer != null)
                {
                    NetServer.Disconnect();
                    _netServer = null;
                }
                if (_netClient != null)
                {
                    _netClient.Disconnect();
                    _netClient = null;
                }
            }
            if (_activeGame != null)
            {
                _activeGame.unsaved = false;
            }
        }


        /// <summary>
        /// Created in the signalled state by the constructor.
        /// </summary>
        public ManualResetEvent NetworkSemaphore;


        /// <summary>
        /// IsNetHost and IsNetGame are derived from whether this is non-null.
        /// </summary>
        protected WPPNetServer _netServer;

        private System.Net.IPAddress _remoteServerAddress;
        private string _remoteServerIPAddress;
        private string _remoteServerPassword;
        private JoinNetworkGame _jngMenu;

        /// <summary>
        /// Non-null while this process is a client or is becoming one; the NetClient getter creates
        /// it on demand.
        /// </summary>
        protected WPPNetClient _netClient;

        /// <summary>
        /// Kick out to the main menu, deleting all references any game
        /// </summary>
        public void GotoSplashScreen()
        {
            // Open panels on the outgoing state are closed first.
            if (curState != null)
            {
                curState.ClosePanelStack();
            }
            _activeGame = null;
            // The existing splash is reused, and the switch happens only when it is not already
            // current, which avoids unloading and reloading its content.
            if (splash == null)
            {
                splash = new SplashScreen(this);
            }
            splash.bShowMainMenu = true;

            if (curState != splash)
            {
                SetCurrentState(splash);
            }
        }

        /// <summary>
        /// Titles the notice by whether the host left on purpose, and offers the client no save.
        /// _netClient must be non-null on entry; it is dropped at the end, which makes IsNetClient
        /// false.
        /// </summary>
        public void TellClientHostDisconnected()
        {
            OtherNetDisconnected ond = new OtherNetDisconnected(this);
            if (_netClient._hostIntentionallyDisconnected)
            {
                ond.Title = "Host Disconnected";
            }
            else
            {
                ond.Title = "Lost Connection to Host";
            }

            ond.bAllowSave = false;
            ond.DimBackground = true;
            ond.Initialize();
            curState.OpenStackedPanel(ond);
            _netClient = null;
        }

        /// <summary>
        /// The host is offered a save, and dropping the server reference makes IsNetHost false.
        /// </summary>
        public void TellHostClientDisconnected()
        {
            // get rid of our reference to the net server -- no one else will join
            _netServer = null;

            OtherNetDisconnected ond = new OtherNetDisconnected(this);
            ond.Title = "Network Player Disconnected";
            ond.bAllowSave = true;
            ond.DimBackground = true;
            ond.Initialize();
            curState.OpenStackedPanel(ond);
        }


        /// <summary>
        /// called when a play button on the confirm dialog is pressed
        /// </summary>
        public void OnCancelExecute()
        {
            // A host waiting for the client's go returns to Ready, and a client waiting for the
            // host's go tells the host it cancelled.
            if (_netServer != null)
            {
                if (_netServer.NetState == NetworkServerState.WaitingForClientGo)
                {
                    _netServer.NetState = NetworkServerState.Ready;
                }
            }
            if (_netClient != null)
            {
                if (_netClient.NetState == NetworkClientState.WaitingForHostGo)
                {
                    _netClient.SendGoButtonCancelled();
                }
            }
        }

        public bool IsNetGame
        {
            get 
            { 
                return ((_netServer != null) || (_netClient != null)); 
            }
        }
        /// <summary>
        /// True exactly while _netServer is non-null.
        /// </summary>
        public bool IsNetHost
        {
            get { return (_netServer != null); }
        }
        public bool IsNetClient
        {
            get { return (_netClient != null); }
        }
        /// <summary>
        /// The server takes precedence when both exist; with neither the message is dropped.
        /// </summary>
        public void NetLogInfo(string smsg)
        {
            if (_netServer != null)
            {
                _netServer.LogNetInfo(smsg);
            }
            else if (_netClient != null)
            {
                _netClient.LogNetInfo(smsg);
            }
        }

        public WPPNetServer NetServer
        {
            get { return _netServer; }
        }

        /// <summary>
        /// Returns NotAServer when not hosting, and ClientNetState returns NotAClient when there is
        /// no client.
        /// </summary>
        public NetworkServerState ServerNetState
        {
            get
            {
                if (_netServer != null)
                {
                    return _netServer.NetState;
                }
                return NetworkServerState.NotAServer;
            }
        }
        public NetworkClientState ClientNetState
        {
            get
            {
                if (_netClient != null)
                {
                    return _netClient.NetState;
                }
                return NetworkClientState.NotAClient;
            }
        }

        /// <summary>
        /// Opens a VerifyNetJoin panel for the incoming connection; curState must be non-null.
        /// </summary>
        public void ConfirmNetConnection(NetConn conn)
        {
            VerifyNetJoin vnj = new VerifyNetJoin(this);
            vnj.conn = conn;
            vnj.NetServer = NetServer;
            vnj.DimBackground = true;
            vnj.Initialize();
            curState.OpenStackedPanel(vnj);
        }

        /// <summary>
        /// trivial accessor to return the current port number used for
        /// the internet play connections
        /// </summary>
        public int DefaultIPPortNumber
        {
            // Falls back to 1941 when settings are missing.
            get { return (_currentUserSettings != null) ? _currentUserSettings.NetGamePort : 1941; }
        }
        /// <summary>
        /// Returns null instead of an empty list when there is nothing to ignore, so callers must
        /// check for null.
        /// </summary>
        public List<IPAddress> IgnoreIPA
        {
            get
            {
                if (_currentUserSettings != null && _currentUserSettings._ipaToIgnore.Count > 0)
                {
                    return _currentUserSettings._ipaToIgnore;
                }
                return null;
            }
        }
        /// <summary>
        /// starts the net game server for this game
        /// </summary>
        public void StartGameServer()
        {
            // Creates the server only once; later calls keep the existing server and only reassign
            // theApp. Settings must be loaded, because the address to use comes from them.
            if (_netServer == null)
            {
                _netServer = new WPPNetServer(this, _currentUserSettings.IPAToUse, DefaultIPPortNumber);
            }
            if (_netServer != null)
            {
                _netServer.theApp = this;
            }
        }
        /// <summary>
        /// halts the server for this game -- does nothing if server is not running
        /// </summary>
        public void HaltGameServer()
        {
            if (_netServer != null)
            {
                _netServer.Disconnect();
                _netServer = null;
            }
        }

        /// <summary>
        /// starts a new network game, instantiating and initializing the 
        /// _activeGame member, and reseting the game mode to Orders,
        /// as well as initializing the PlayAs member 
        /// 
        /// (called from NetPlay menu)
        /// </summary>
        /// <param name="playAs"></param>
        /// <param name="scenario">optional: scenario to play, if 
        /// it's null, will load the default "Standard" scenario
        /// </param>
        public void StartNewNetworkGame(sides playAs, GameNode scenario)
        {
            // Dropping the cached map forces a fresh MapBoard for the new game, and the splash
            // covers the load.
            _mapState = null;
            SetCurrentState(splash);

            _activeGame = null;

            if (scenario != null)
            {
                // is a scenario passed in to play
                _activeGame = scenario;
                // A passed scenario becomes the live game and is no longer marked as a scenario
                // file.
                _activeGame._scenarioFile = false;
            }
            else
            {
                // load the default standard scenario
                TagFactory parser = new TagFactory();
                // The default scenario comes from the install content folder, not from the storage
                // container.
                string filePath = overrideWorkingDir + @"content/Scenarios/standard.xml";
                Element elem = parser.Parse(filePath);
                if (elem != null)
                {
                    _activeGame = elem as GameNode;
                    _activeGame.PostProcess();
                    _activeGame.theApp = this;
                    _activeGame.AssignIDsToElmentTree();
                }
            }
            if (_activeGame != null)
            {
                _activeGame.PlayingSide = playAs;
                _activeGame.playType = GameNode.PlayType.networkHost;
                _activeGame.PrepForPlay();
                _activeGame.IniializeLSTs();
                ShowMainMap(true);
                if (curState != null && curState as MapBoard != null)
                {
                    curState.Resize();
                }
            }
            // These steps run even when no game was loaded: the side, cue names, Orders mode,
            // server and host panel are set up regardless.
            PlayAs = playAs;
            SetSoundCuesForSide(); 
            CurMode = Mode.Orders;
            StartGameServer();
            HostNetGamePanel hngp = new HostNetGamePanel(this);
            hngp.Initialize();
            if (curState != null)
            {
                curState.OpenStackedPanel(hngp);
            }
        }

        /// <summary>
        /// starts orders in net game
        /// </summary>
        /// <param name="bOnLoad"></param>
        public void GotoOrdersModeInNetworkGame(bool bOnLoad)
        {
            // A game that already has a winner moves on to EndGame after the map is shown.
            this.CurMode = Mode.Orders;
            ShowMainMap(bOnLoad);
            if (_activeGame != null)
            {
                if (_activeGame.Winner != sides.None)
                {
                    EndGame();
                }
            }
        }


        /// <summary>
        /// Sends the go signal from whichever role exists; the two roles are checked independently.
        /// </summary>
        public void DoNetworkExecuteMissions()
        {
            if (NetServer != null)
            {
                NetServer.SendGoButton();
            }
            if (_netClient != null)
            {
                _netClient.SendGoButton();
            }
        }
        public void EnterNetworkResolutionMode()
        {
            // Open panels are closed only when entering resolution, not when it is already under
            // way; ResolveTurn runs in both cases, and ActiveGame must be non-null.
            if (this.CurMode != Mode.Resolution)
            {
                curState.ClosePanelStack();
            }
            ActiveGame.ResolveTurn();
        }

        public void ContinueNetworkResolutionMode()
        {
            // Only the host resumes, and only a step that is not yet complete; the server state is
            // set to ProcessingResultStep before resuming.
            if (IsNetHost)
            {
                ResolutionStep curRes = this.ActiveGame.CurStep;
                if (curRes != null && curRes.IsComplete == false)
                {
                    NetServer.NetState = NetworkServerState.ProcessingResultStep;
                    ResumeResolutionStep();
                }
            }
        }



        /// <summary>
        /// 
        /// called from within Notify() within Wrap turn when the 
        /// action decision gets made
        /// </summary>
        public void LocalNetMadeActionDecision(Location.ActionDecision ad, uint resSeqID)
        {
            // Routes the local decision to the other player through whichever role exists, tagged
            // with the step's sequence ID.
            if (IsNetHost)
            {
                NetServer.HostActionButtonPressed(ad, resSeqID);
            }
            else if (IsNetClient)
            {
                _netClient.SendActionDecision(ad, resSeqID);
            }
        }

        /// <summary>
        /// gets the current resolution step from the gameNode and returns the
        /// corresponding battle board
        /// </summary>
        public BattleBoard CurrentBattleBoard
        {
            get
            {
                // Returns null when there is no current step or the step has no location;
                // ActiveGame must be non-null.
                ResolutionStep rs = ActiveGame.CurStep;
                if (rs != null && rs._location != null)
                {
                    return rs._location._battleBoard;
                }
                return null;
            }
        }

        /// <summary>
        /// makes grid acceptences for the current battle board from the provided memorystream
        /// </summary>
        /// <param name="stream"></param>
        public void MakeNetGridAssignmetns(MemoryStream stream)
        {
            BattleBoard bb = CurrentBattleBoard;
            if (bb != null)
            {
                bb.MakeNetGridAssignmentsFromMemoryStream(stream);
            }
        }

        /// <summary>
        /// 
        /// called from within Notify() within Wrap turn when the 
        /// action decision gets made -- updates the resolution step
        /// to reflect the network action decision made by the other player.
        /// </summary>
        public void NetworkMadeActionDecision(Location.ActionDecision ad)
        {
            // Applies to the current step, unlike the lookups by sequence ID.
            ResolutionStep resStep = ActiveGame.CurStep;
            if (resStep != null)
            {
                resStep.SetNetworkActionDecision(ad);
            }
        }

        /// <summary>
        /// stops execution of the current resolution step
        /// </summary>
        public void PauseResolutionStep()
        {
            // Setting IsWaiting makes UpdateResolutions skip this step's Update until
            // ResumeResolutionStep clears the flag.
            ResolutionStep curRes = this.ActiveGame.CurStep;
            if (curRes != null)
            {
                curRes.IsWaiting = true;
            }
        }
        /// <summary>
        /// restarts execution of resolution step after a pause condition
        /// </summary>
        public void ResumeResolutionStep()
        {
            ResolutionStep curRes = this.ActiveGame.CurStep;
            if (curRes != null)
            {
                // A client moves the step to its next update state before unpausing, so the next
                // frame's Update already sees the new state.
                if (IsNetClient)
                {
                    curRes.ClientGotoNextUpdateState();
                }
                curRes.IsWaiting = false;
            }
        }

        /// <summary>
        /// called when resolution indicates if some extra combat remains
        /// to finish up.
        /// </summary>
        /// <param name="bMoreCombat"></param>
        public void SetMoreCombatTomorrowForCurRes(bool bMoreCombat, uint resID)
        {
            // Looked up by resID, so this can address a step other than the current one.
            ResolutionStep curRes = this.ActiveGame.GetClientResStep(resID);
            if (curRes != null)
            {
                curRes.SetMoreCombatTomorrow(bMoreCombat);
            }
        }

        /// <summary>
        /// The setter does nothing without a client, so setting it never creates one.
        /// </summary>
        private NetworkClientState CurrentClientState
        {
            get
            {
                if (_netClient != null)
                {
                    return _netClient.NetState;
                }
                return NetworkClientState.NotAClient;
            }
            set
            {
                if (_netClient != null)
                {
                    _netClient.NetState = value;
                }
            }
        }

        /// <summary>
        /// Stores the side for LoadNetworkGame to apply, and always reports success.
        /// </summary>
        public bool PlayAsReceivedFromHost(sides _sideToPlay)
        {
            bool b = false;

            this.PlayAs = _sideToPlay;
            b = true;
            
            return b;
        }

        /// <summary>
        /// lazy getter for net client, instantiating if not already
        /// done so
        /// </summary>
        public WPPNetClient NetClient
        {
            // Lazy creation: any read of this property makes IsNetClient and IsNetGame true.
            get
            {
                if (_netClient == null)
                {
                    _netClient = new WPPNetClient(this);
                }
                return _netClient;
            }
        }

        /// <summary>
        /// Host first, then client; returns 0 when not networked.
        /// </summary>
        public float NetworkAverageRoundTripTime()
        {
            if (NetServer != null)
            {
                return NetServer.AverageRountripTime();
            }
            if (_netClient != null)
            {
                return _netClient.AverageRountripTime();
            }
            return 0;
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an address, before any field
        /// changes. This method does not create the client: the caller must already have created it
        /// through NetClient, or the state change and Connect are both skipped.
        /// </summary>
        public void JoinNetworkGame(string gameserverIPAddress, string sPassword, JoinNetworkGame menu)
        {
            _remoteServerAddress = System.Net.IPAddress.Parse(gameserverIPAddress);
            _remoteServerIPAddress = gameserverIPAddress;
            _remoteServerPassword = sPassword;
            CurrentClientState = NetworkClientState.Connecting;
            _jngMenu = menu;

            if (_netClient != null)
            {
                _netClient.Connect(_remoteServerIPAddress, DefaultIPPortNumber);
            }
        }

        public void CancelJoinNetworkGame()
        {
            // Sets the client back to NeedIP and then drops it, so IsNetClient is false
            // afterwards.
            CurrentClientState = NetworkClientState.NeedIP;
            _jngMenu = null;
            _netClient = null;
        }

        /// <summary>
        /// periodic support routine to process incoming data as appropriate
        /// while waiting for objects to load from the host
        /// 
        /// only used at startup
        /// </summary>
        protected void CheckClientNetworkStatus()
        {
        }

        /// <summary>
        /// starts a new PBEMGame, instantiating and initializing the 
        /// _activeGame member, and reseting the game mode to Orders,
        /// as well as initializing the PlayAs member 
        /// </summary>
        /// <param name="playAs"></param>
        /// <param name="scenario">optional: scenario to play, if 
        /// it's null, will load the default "Standard" scenario
        /// </param>
        public void StartNewPBEMGame(sides playAs, GameNode scenario)
        {
            // Same start sequence as StartNewNetworkGame, except that PBEM state is initialised
            // before PrepForPlay and no server is started.
            _mapState = null;
            SetCurrentState(splash);

            _activeGame = null;

            if (scenario != null)
            {
                // is a scenario passed in to play
                _activeGame = scenario;
                _activeGame._scenarioFile = false;
            }
            else
            {
                // load the default standard scenario
                TagFactory parser = new TagFactory();
                string filePath = overrideWorkingDir + @"content/Scenarios/standard.xml";
                Element elem = parser.Parse(filePath);
                if (elem != null)
                {
                    _activeGame = elem as GameNode;
                    _activeGame.PostProcess();
                    _activeGame.theApp = this;
                    _activeGame.AssignIDsToElmentTree();
                }
            }
            if (_activeGame != null)
            {
                _activeGame.PlayingSide = playAs;
                _activeGame.playType = GameNode.PlayType.PBEM;

                _activeGame.InitializePBEMStatesForNewGame();

                _activeGame.PrepForPlay();
                _activeGame.IniializeLSTs();

                ShowMainMap(true);
                if (curState != null && curState as MapBoard != null)
                {
                    curState.Resize();
                }
            }
            // As in the network case, these run even when no game was loaded.
            PlayAs = playAs;
            SetSoundCuesForSide();
            CurMode = Mode.Orders;
        }

        /// <summary>
        /// returns true if the request side is "activated" in the current game
        /// 
        /// this allows us to filter out  stuff from playing user not visible yet in PBEM
        /// </summary>
        /// <param name="sideToCheck"></param>
        /// <returns></returns>
        public bool ShowMissionsForSide(sides sideToCheck)
        {
            // Outside PBEM every side's missions are shown; in PBEM only the playing side's are.
            if (_activeGame != null)
            {
                if (_activeGame.PBEM_Game)
                {
                    return (_activeGame.PlayingSide == sideToCheck);
                }
            }
            return true;
        }

        protected void AutoLoadGame()
        {
            // Cleared first, so later storage results do not trigger another autoload.
            autoloadingGame = false;
            SavedGameFile newFile = new SavedGameFile(autoLoadGamePath);
            if (newFile != null)
            {
                string testString = @"";
                // The password argument is chosen by whether the saved file is encrypted, and the
                // salt comes from the file record.
                if (newFile._isEncrypted)
                {
                    testString = "test";
                }
                string filePath = newFile._fullFilePath;
                LoadLocalGame(filePath, newFile._isEncrypted, testString, newFile._salt);
            }
        }

        protected ushort _gameVersionToUseForNetwork = 4;
        /// <summary>
        /// The setter never raises the version above the game's own. With a game at version 4,
        /// setting 6 stores 4; setting 3 stores 3 and also lowers the game's version number to 3.
        /// Without a game the value is stored as given.
        /// </summary>
        public ushort GameVersionToUseForNetwork
        {
            get { return _gameVersionToUseForNetwork; }
            set 
            { 
                if (this.ActiveGame != null)
                {
                    _gameVersionToUseForNetwork = (ushort)Math.Min(value, this.ActiveGame._gameVersionNumber);
                    this.ActiveGame._gameVersionNumber = this._gameVersionToUseForNetwork;
                }
                else
                {
                    _gameVersionToUseForNetwork = value;
                }
            }
        }

        /// <summary>
        /// Cycles once per second through four strings of equal width, so the text they are
        /// appended to keeps its length; at 7 s, 7 % 4 = 3 gives three spaces.
        /// </summary>
        public string AppendNetTextAnimation()
        {
            int timeInSeconds = (int)LastRealTime.TotalSeconds;

            switch (timeInSeconds % 4)
            {
                case 0:
                    return ".  ";
                case 1:
                    return ".. ";
                case 2:
                    return "...";
                default:
                    return "   ";
            }
        }
    }
}
