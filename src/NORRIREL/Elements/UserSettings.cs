/*
 * Holds application settings that outlive a single game (display size, full screen, music and
 * sound volume, network address and port, addresses to ignore, and allied AI aggression) and moves
 * them to and from XML attributes. Reading goes through SetAttribute one attribute at a time, and
 * writing goes through WriteSettingsToStream, which calls WriteNode and so reaches
 * WriteAttributes. The public _bDirty flag is shared by all of these: the constructor sets it, the
 * display and volume setters set it on a real change, and every SetAttribute call and every save
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using static NORRIREL.WPP;

namespace NORRIREL.Elements
{
    /// <summary>
    ///  UserSettings Element are settings that persist between invocations of the application.
    ///  They aren't really associated with any one invocation of the game, though they
    ///  may affect that game, such as the setting some values to a default in the absence
    ///  of some other setting.
    ///  
    ///  This object uses C# properties to wrap off access to the matching object data. The object data
    ///  is declared with the lead '_' to distinguish it. A UsersSettings.WriteNode() method,
    ///  will regurgitate (during serialization) the fields of
    ///  this object as attributes in some XML.
    /// </summary>
    public class UserSettings : Element
    {
        public UserSettings()
            : base("usersettings")
        {
            _persistedDisplaySize = DisplaySize.mNatural;
            _isFullScreen = false;
            _musicVolume = 1.0f;
            _soundVolume = 1.0f;

            // The ignore list starts empty, so a fresh object writes no IPAToIgnore attributes,
            // and IPAToUse starts as IPAddress.Any.
            _ipaToUse = IPAddress.Any;
            _netGamePort = 1941;
            _ipaToIgnore = new List<IPAddress>();

            // Since every SetAttribute call clears the flag, an object filled from XML ends clean,
            // while one that never had an attribute loaded stays dirty.
            _bDirty = true;      // assume to start with we need to persist after deserialization
        }
        //UTILITY methods to set serialized attributes via 'XML dot notation'
        #region Serialization support methods
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base class sees every attribute first, and names are then matched through
            // ciCompare. Apart from the address cases, parse failures throw out of this method:
            // for example, a NetGamePort of "70000" does not fit a short, and short.Parse throws
            // OverflowException.
            base.SetAttribute(AttrName, AttrValue);
            if (ciCompare.Compare(AttrName, @"_persistedDisplaySize") == 0)
            {
                _persistedDisplaySize = (DisplaySize)Enum.Parse(typeof(DisplaySize), AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_isFullScreen") == 0)
            {
                _isFullScreen = bool.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_musicVolume") == 0)
            {
                _musicVolume = float.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_soundVolume") == 0)
            {
                _soundVolume = float.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "WriteNetLog") == 0)
            {
                _writeNetLog = bool.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "NetGamePort") == 0)
            {
                _netGamePort = short.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "IPAToUse") == 0)
            {
                try
                {
                    // An unreadable address falls back to Any instead of aborting the load.
                    _ipaToUse = IPAddress.Parse(AttrValue);
                }
                catch
                {
                    _ipaToUse = IPAddress.Any;
                }
            }
            else if (AttrName.Contains("IPAToIgnore"))
            {
                // The check is a case-sensitive substring match, so the numbered names
                // IPAToIgnore1, IPAToIgnore2 and so on that WriteAttributes produces all land
                // here. An address that fails to parse is dropped.
                try
                {
                    IPAddress ipaToIgnore = IPAddress.Parse(AttrValue);
                    AddIPAToIgnore(ipaToIgnore);
                }
                catch
                {
                }
            }
            else if (ciCompare.Compare(AttrName, "AlliedAIAggression") == 0)
            {
                _AlliedAIAgression = float.Parse(AttrValue);
            }
            // This runs for every attribute, including ones this class does not recognise.
            _bDirty = false;
        }


        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, @"_persistedDisplaySize", _persistedDisplaySize.ToString());
            WriteAttributeNameValue(writer, "_isFullScreen", _isFullScreen.ToString());
            WriteAttributeNameValue(writer, "_musicVolume", _musicVolume.ToString());
            WriteAttributeNameValue(writer, "_soundVolume", _soundVolume.ToString());
            // WriteNetLog is written only when true, so a file without it reads back as false.
            if (_writeNetLog)
            {
                WriteAttributeNameValue(writer, "WriteNetLog", _writeNetLog.ToString());
            }
            WriteAttributeNameValue(writer, "NetGamePort", _netGamePort.ToString());
            WriteAttributeNameValue(writer, "IPAToUse", _ipaToUse.ToString());
            if (_ipaToIgnore.Count > 0)
            {
                // Numbering starts at 1, so two addresses are written as IPAToIgnore1 and
                // IPAToIgnore2.
                ushort index = 1;
                string tagName;
                foreach (IPAddress ipaToIgnore in _ipaToIgnore)
                {
                    tagName = "IPAToIgnore" + index.ToString();
                    WriteAttributeNameValue(writer, tagName, ipaToIgnore.ToString());
                    index++;
                }
            }
            WriteAttributeNameValue(writer, "AlliedAIAggression", _AlliedAIAgression.ToString());
        }

        //Utility methods to generate serialized output
        public bool WriteSettingsToStream(Stream stream)
        {
            // The output uses four-space indents and puts each attribute on its own line. Because
            // CloseOutput defaults to false, closing the XmlWriter flushes it but leaves the
            // caller's stream open.
            bool bWriteSuccess = false;
            XmlWriterSettings wSettings = new XmlWriterSettings();
            wSettings.Indent = true;
            wSettings.IndentChars = "    ";
            wSettings.NewLineOnAttributes = true;
            XmlWriter xmlWriter = XmlWriter.Create(stream, wSettings);
            if (xmlWriter != null)
            {
                WriteNode(xmlWriter);
                xmlWriter.Flush();
                xmlWriter.Close();
                bWriteSuccess = true;
            }
            // The flag is cleared whether or not the write succeeded.
            _bDirty = false;
            return bWriteSuccess;
        }
        #endregion
        public bool _bDirty;

        /// <summary>
        /// This is set here rather than in the constructor, and its property setter never touches
        /// _bDirty.
        /// </summary>
        protected float _AlliedAIAgression = 1.0f;

        #region Persisted properties
        protected DisplaySize _persistedDisplaySize;
        public DisplaySize PersistedDisplaySize
        {
            get { return _persistedDisplaySize; }
            set
            {
                // Assigning the current value again leaves _bDirty unchanged, so only real changes
                // force a save. The same pattern holds for the volume and full-screen setters.
                if (_persistedDisplaySize != value)
                {
                    _bDirty = true;
                }
                _persistedDisplaySize = value;
            }
        }

        protected bool _isFullScreen;
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                if (_isFullScreen != value)
                {
                    _bDirty = true;
                }
                _isFullScreen = value;
            }
        }

        protected float _musicVolume;
        public float MusicVolume
        {
            get { return _musicVolume; }
            set
            {
                if (_musicVolume != value)
                {
                    _bDirty = true;
                }
                _musicVolume = value;
            }
        }

        protected float _soundVolume;
        public float SoundVolume
        {
            get { return _soundVolume; }
            set
            {
                if (_soundVolume != value)
                {
                    _bDirty = true;
                }
                _soundVolume = value;
            }
        }
        #endregion

        #region Supporting properties derived from the Persisted Properties
        public bool UseDefaultScreenResolution
        {
            // This is derived entirely from the persisted size: mNatural means the default
            // resolution.
            get { return (_persistedDisplaySize == DisplaySize.mNatural); }
        }
        public bool IsMusicOn
        {
            // This setter snaps the volume to 1 or 0, so a stored 0.4 becomes 1.0 when switched
            // on. It also bypasses MusicVolume and so leaves _bDirty untouched. The getter reports
            // true for any positive volume.
            set { _musicVolume = value ? 1.0f : 0.0f; }
            get { return _musicVolume > 0.0; }
        }
        public bool IsSoundOn
        {
            // This behaves like IsMusicOn, snapping the sound volume to 1 or 0 without setting
            // _bDirty.
            set { _soundVolume = value ? 1.0f : 0.0f; }
            get { return _soundVolume > 0.0; }
        }
        #endregion

        #region Network Game Methods
        protected bool _writeNetLog;
        public bool WriteNetLog
        {
            get { return false; }
            set
            {
                if (_writeNetLog != value) { _bDirty = true; }
                _writeNetLog = value;
            }
        }
        protected IPAddress _ipaToUse;
        public IPAddress IPAToUse
        {
            get { return _ipaToUse; }
            // Unlike the display and volume properties, assignment here does not set _bDirty. The
            // same holds for NetGamePort.
            set { _ipaToUse = value; }
        }
        public List<IPAddress> _ipaToIgnore;
        protected void AddIPAToIgnore(IPAddress ipaToIgnore)
        {
            // IPAddress.Equals compares address values. The filter uses whatever _ipaToUse holds
            // at the time of the call, and WriteAttributes emits IPAToUse before the ignore list
            // for that reason. Duplicates are not filtered, so reading the same address twice adds
            // it twice.
            if (!ipaToIgnore.Equals(IPAddress.Any) && !ipaToIgnore.Equals(IPAddress.None) && !ipaToIgnore.Equals(_ipaToUse))
            {
                _ipaToIgnore.Add(ipaToIgnore);
            }
        }

        protected short _netGamePort;
        public short NetGamePort
        {
            get { return _netGamePort; }
            set { _netGamePort = value; }
        }
        #endregion

        #region Game rule setting
        public float AlliedAIAgression
        {
            get
            {
                return _AlliedAIAgression;
            }
            set
            {
                _AlliedAIAgression = value;
            }
        }
        #endregion
    }
}
