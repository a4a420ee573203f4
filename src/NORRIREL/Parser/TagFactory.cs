#region File Information
/*
 * This file defines a factory class which defines all the possible tags
 * in the game and used the .NET XmlReader to parse an XML game file
 * by building a stack of tags and then passing the result back to the caller.
 */
#endregion


using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using NORRIREL.Elements;
using NORRIREL.Engine.Resolution;

using System.Xml;
using System.Security.Cryptography.Xml;

namespace NORRIREL.Parser
{
    /// <summary>
    /// TagFactory is a class which will use the XML Reader to parse
    /// the next node in the reader adding to a Stack of the nodes.
    /// Once the node is complete the stack will be popped creating a tree
    /// that will be returned to the client.
    /// </summary>
    public class TagFactory
    {
        /// <summary>
        /// Reset to false on every ParseEncryptedGame call and set true only when decrypting an
        /// EncryptedData element throws. Callers can then tell a bad password apart from a null
        /// result caused by bad XML.
        /// </summary>
        public bool _invalidPassword = false;

        private XmlReader reader = null;
        private Stack<Element> tagStack;
        private Element rootElement = null;
        /// <summary>
        /// Compare returns 0 on a case-insensitive match. It is used both to pick element types and
        /// to match end tags against the top of the stack.
        /// </summary>
        protected CaseInsensitiveComparer ciC = new CaseInsensitiveComparer();

        /// <summary>
        /// This method is the factory method called to create the
        /// right type of object based upon the tag being passed.
        /// The code is NOT case sensitive (yuk!)
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public Element MakeElement(String tag)
        {
            // Returns null for any tag not listed. Callers then skip that node, so its attributes
            // are dropped and its children attach to the nearest recognised ancestor. Both "game"
            // and "CryptGame" produce a GameNode. ParseBinaryStream passes enum member names
            // through here, so those names must match these strings, ignoring case.
            Element e = null;
            if (0 == ciC.Compare("ship", tag)) e = new Ship();
            else if (0 == ciC.Compare("route", tag)) e = new Route();
            else if (0 == ciC.Compare("location", tag)) e = new Location();
            else if (0 == ciC.Compare("taskforce", tag)) e = new TaskForce();
            else if (0 == ciC.Compare("oob", tag)) e = new OOB();
            else if (0 == ciC.Compare("airsquadron", tag)) e = new AirSquadron();
            else if (0 == ciC.Compare("game", tag)) e = new GameNode();
            else if (0 == ciC.Compare("CryptGame", tag)) e = new GameNode();
            else if (0 == ciC.Compare("locationlist", tag)) e = new LocationList();
            else if (0 == ciC.Compare("routelist", tag)) e = new RouteList();
            else if (0 == ciC.Compare("AIPlanASP", tag)) e = new AIPlanASP();
            else if (0 == ciC.Compare("AIPlanSAB", tag)) e = new AIPlanSAB();
            else if (0 == ciC.Compare("PrepDay", tag)) e = new PrepDay();
            else if (0 == ciC.Compare("ResolveAirtoAir", tag)) e = new ResolveAirtoAir();
            else if (0 == ciC.Compare("ResolveAirToBase", tag)) e = new ResolveAirToBase();
            else if (0 == ciC.Compare("ResolveAirToShip", tag)) e = new ResolveAirToShip();
            else if (0 == ciC.Compare("ResolveASPBattle", tag)) e = new ResolveASPBattle();
            else if (0 == ciC.Compare("ResolveInvasion", tag)) e = new ResolveInvasion();
            else if (0 == ciC.Compare("ResolveShipToShip", tag)) e = new ResolveShipToShip();
            else if (0 == ciC.Compare("ResolveSurfaceAction", tag)) e = new ResolveSurfaceAction();
            else if (0 == ciC.Compare("ResolveSurfaceTorpedoAttack", tag)) e = new ResolveSurfaceTorpedoAttack();
            else if (0 == ciC.Compare("ResolveWrapASP", tag)) e = new ResolveWrapASP();
            else if (0 == ciC.Compare("ResolveWrapSAB", tag)) e = new ResolveWrapSAB();
            else if (0 == ciC.Compare("WrapDay", tag)) e = new WrapDay();
            else if (0 == ciC.Compare("WrapTurn", tag)) e = new WrapTurn();
            else if (0 == ciC.Compare("TestNetResolve", tag)) e = new TestNetResolve();
            else if (0 == ciC.Compare("ATA", tag)) e = new AtABattle();
            else if (0 == ciC.Compare("ATS", tag)) e = new AtSBattle();
            else if (0 == ciC.Compare("STS", tag)) e = new StSBattle();
            else if (0 == ciC.Compare("StSTorpedo", tag)) e = new StSTorpedoAttack();
            else if (0 == ciC.Compare("UserSettings", tag)) e = new UserSettings();
            else if (0 == ciC.Compare("BattleReport", tag)) e = new BattleReport();
            else if (0 == ciC.Compare("BattleParticipant", tag)) e = new BattleParticipant();
            else if (0 == ciC.Compare("navalgun", tag)) e = new NavalGun();
            else if (0 == ciC.Compare("AirSquadronList", tag)) e = new AirSquadronList();
            else if (0 == ciC.Compare("BattleList", tag)) e = new BattleList();
            else if (0 == ciC.Compare("PBEM_Battle", tag)) e = new PBEM_Battle();
            else if (0 == ciC.Compare("PBEM_BattleTurn", tag)) e = new PBEM_BattleTurn();
            else if (0 == ciC.Compare("LocationSnapshot", tag)) e = new LocationSnapshot();
            else if (0 == ciC.Compare("ShipSnapshot", tag)) e = new ShipSnapshot();
            else if (0 == ciC.Compare("AirSquadronSnapshot", tag)) e = new AirSquadronSnapshot();
            return e;
        }

        #region ParserHelperMethods
        /// <summary>
        /// Only elements with a closing tag are pushed. Self-closing ones are added to the tree but
        /// never become a parent.
        /// </summary>
        private void PushElement(Element e)
        {
            tagStack.Push(e);
        }

        private void PopElement()
        {
            tagStack.Pop();
        }

        /// <summary>
        /// This method's job is to push all the attributes associated with the 
        /// reader's current element into the new Element object.
        /// </summary>
        /// <param name="e"></param>
        private void HandleAttributes(Element e)
        {
            //deal with the attributes
            if (reader.HasAttributes)
            {
                // Moving onto attributes leaves the reader on an attribute node, where
                // IsEmptyElement and Name no longer describe the element. HandleElement reads both
                // first.
                while (reader.MoveToNextAttribute())
                {
                    e.SetAttribute(reader.Name, reader.Value);
                }
            }
        }

        /// <summary>
        /// The top of the stack is the parent for the next element. It is null when nothing is
        /// open, which is the case for the first element.
        /// </summary>
        private Element currentElement
        {
            get
            {
                if (tagStack.Count > 0)
                    return tagStack.Peek();
                else
                    return null;
            }
        }

        /// <summary>
        /// Must run before the element is pushed, otherwise the element would become its own
        /// parent. Only the first element created becomes rootElement. In a fragment with several
        /// top-level elements, the later ones find an empty stack and are attached to nothing.
        /// </summary>
        private void AddToTree(Element e)
        {
            //first one becomes root node...
            if (null == rootElement)
                rootElement = e;

            Element parent = currentElement;
            if (null != parent)
                parent.AddChild(e);

        }
        #endregion

        /// <summary>
        /// This method's job is to handle new nodes being found 
        /// in the XMLReader.
        /// 
        /// It creates new Elements out of these nodes and
        /// pushes them onto the stack.
        /// </summary>
        private void HandleElement()
        {
            // Captured before HandleAttributes moves the reader onto attribute nodes, where
            // IsEmptyElement is false.
            bool pushMe = !reader.IsEmptyElement;

            Element e = MakeElement(reader.Name.ToString());
            // Unrecognised tags are neither added nor pushed, so their children go to the
            // enclosing known element.
            if (null != e)
            {
                HandleAttributes(e);
                AddToTree(e);

                if (pushMe)
                    PushElement(e);
            }
        }

        /// <summary>
        /// This method's job is to handle the end element 
        /// tags that are found.
        /// </summary>
        private void HandleEndElement()
        {
            //end of a tag, pop it off...
            Element e = tagStack.Peek();
            // Unrecognised elements were never pushed, so their end tags must not pop; matching
            // the name against the top keeps the stack aligned. Peek throws on an empty stack
            // rather than returning null. For example, <x><ship/></x> with x unknown throws at
            // </x>, and the whole parse returns null.
            if ((null != e) && (0 == ciC.Compare(reader.Name.ToString(), e.tag)))
                PopElement();
        }

        /// <summary>
        /// The caller must assign reader first. State is reset on each call, and any exception
        /// discards the partial tree and returns null. The reader is closed on both paths, and with
        /// default settings the underlying stream stays open.
        /// </summary>
        protected Element ParseCurrentReader()
        {
            //information gathering during parsing
            rootElement = null;
            tagStack = new Stack<Element>();

            //and goooooo!
            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            HandleElement();
                            break;

                        case XmlNodeType.EndElement:
                            HandleEndElement();
                            break;
                    }
                }

                reader.Close();
                reader = null;
            }
            catch (Exception e)
            {
                e.ToString();
                rootElement = null;
                reader.Close();
                reader = null;
            }

            return rootElement;
        }

        /// <summary>
        /// Given an encrypted stream, a password, and a salt, decrypt and parse a file
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="password"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        public Element ParseEncryptedGame(Stream stream, string password, int salt)
        {
            // Cleared first so a failure from an earlier call is not reported for this one.
            _invalidPassword = false;

            //information gathering during parsing
            GameNode rootGame = new GameNode();
            // rootGame only carries the salt and password into Decrypt. The returned tree is built
            // afresh by Parse, so these values are not on the result.
            rootGame.Salt = salt;
            rootGame.pbemPass = password;            

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the file are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.PreserveWhitespace = true;
            // Load is outside the try below, so malformed XML throws to the caller and
            // _invalidPassword stays false.
            xmlDoc.Load(stream);

            // get list of encrypted regions of the document
            List<XmlElement> xmlEncryptedElements = new List<XmlElement>();
            // The node list is live, so it is copied into a List before decrypting; changes
            // Decrypt makes to the document then cannot disturb the loop. Matching is by qualified
            // name, so a prefixed EncryptedData tag is not found. A file with none is parsed
            // unchanged.
            XmlNodeList xmlList = xmlDoc.GetElementsByTagName("EncryptedData");
            foreach (XmlElement xmlNode in xmlList)
            {
                xmlEncryptedElements.Add(xmlNode);                                
            }

            try
            {
                // decrypt them one at a time
                foreach (XmlElement xmlEl in xmlEncryptedElements)
                {
                    // Any exception from any element counts as a wrong password. Elements already
                    // decrypted are discarded along with the document.
                    rootGame.Decrypt(password, xmlEl);
                }
            }
            catch (Exception)
            {
                _invalidPassword = true;
                // A null result with _invalidPassword set separates this case from a Parse
                // failure, which returns null with the flag false.
                return null;
            }
            
            //Dump the decrypted file out so that it can be parsed by the normal algorithm
            XmlWriterSettings oSettings = new XmlWriterSettings();
            // Layout only. Parse ignores whitespace, so indentation does not change the resulting
            // tree.
            oSettings.Indent = true;
            oSettings.IndentChars = ("    ");
            oSettings.NewLineOnAttributes = true;

            MemoryStream decryptedStm = new MemoryStream();
            XmlWriter oWriter = XmlWriter.Create(decryptedStm, oSettings);
            xmlDoc.WriteTo(oWriter);
            // Flush and Close must come before rewinding so every buffered byte is in the stream.
            // With default settings, Close leaves the MemoryStream open.
            oWriter.Flush();
            oWriter.Close();

            // Rewind, otherwise the reader would start at the end and find no nodes.
            decryptedStm.Seek(0, SeekOrigin.Begin);
            return Parse(decryptedStm);
        }

        /// <summary>
        /// This method creates a reader from the stream that was passed in, 
        /// then begins the parsing process
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public Element Parse(Stream stream)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // Fragment conformance accepts several top-level elements, which ParseCurrentReader
            // tolerates.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            // Whitespace and comment nodes are not reported; the loop only acts on elements and
            // end elements.
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            // ParseCurrentReader closes this reader. The caller's stream stays open with default
            // settings.
            reader = XmlReader.Create(stream, settings);
            return ParseCurrentReader();
        }

        /// <summary>
        /// this method is the same as the one above... 
        /// only this one is given the filename, so we create the XmlReader
        /// with a defaulted caching setting and then kick off the parsing
        /// process.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public Element Parse(String fileName)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            // Unlike the stream overload, a missing or unreadable file is caught here and yields
            // null instead of an exception.
            try
            {
                reader = XmlReader.Create(fileName, settings);
                return ParseCurrentReader();
            }
            catch
            {
                return null;
            }
            
        }


        /// <summary>
        /// The method basically return the first game node... done for optimization
        /// where we are y just wanting to deterine if the file is a real game vs a save file ..or .. 
        /// what the other parameters are
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public Element PartialParseRootOnly(String fileName)
        {
            //information gathering during parsing
            rootElement = null;
            tagStack = new Stack<Element>();

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            // Create is outside the try, so an unopenable file throws to the caller. Only the
            // first recognised element is returned, with its attributes and no children. Unknown
            // leading elements are skipped, and null comes back if none is found or reading fails.
            reader = XmlReader.Create(fileName, settings);

            //scan for the first element ... returning it immeadiately (no push, reads, etc.)
            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            Element e = MakeElement(reader.Name.ToString());
                            if (null != e)
                            {
                                HandleAttributes(e);
                                AddToTree(e);
                                // The early return skips the close after the loop, so the reader
                                // is closed here.
                                reader.Close();
                                reader = null;
                                return e;
                            }
                            break;
                    }
                }

                reader.Close();
                reader = null;
            }
            catch (Exception)
            {
                reader.Close();
                reader = null;
                rootElement = null;
            }

            return rootElement;
        }

        /// <summary>
        /// Same scan over an open FileStream. On the early return the reader is not closed here,
        /// and the stream is left to the caller either way.
        /// </summary>
        public Element PartialParseRootOnly(FileStream stream)
        {
            //information gathering during parsing
            rootElement = null;
            tagStack = new Stack<Element>();

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            reader = XmlReader.Create(stream, settings);

            //scan for the first element ... returning it immeadiately (no push, reads, etc.)
            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            Element e = MakeElement(reader.Name.ToString());
                            if (null != e)
                            {
                                HandleAttributes(e);
                                AddToTree(e);
                                return e;
                            }
                            break;
                    }
                }

                reader.Close();
                reader = null;
            }
            catch (Exception)
            {
                reader.Close();
                reader = null;
                rootElement = null;
            }

            return rootElement;
        }

        /// <summary>
        /// Parse the tags given from a binary file
        /// </summary>
        /// <param name="bstream"></param>
        /// <returns></returns>
        public Element ParseBinaryStream(Stream bstream)
        {
            // Never disposed, so bstream is not closed here. The first two bytes are read as a
            // UInt16 and cast to binaryTag, and the member's name is looked up like an XML tag. A
            // value with no named member turns into digits, MakeElement returns null, and the
            // node's remaining bytes are left unread.
            BinaryReader bReader = new BinaryReader(bstream);

            //first read in the node...
            binaryTag tag = (binaryTag)bReader.ReadUInt16();
            
            //...then create the element...
            Element e = MakeElement(tag.ToString());
            if (null != e)
            {
                //...finally.. read the rest...
                e.ReadNode(bReader, this);
            }

            return e;
        }
    }
}
