using System;
using System.Linq;
using System.Xml;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// Base battle record. Only the defender is stored; the attacker is always the other side.
    /// </summary>
    public class Battle : NORRIREL.Elements.Element
    {
//        For battle records the defender is:
//  - for SHIP_TO_SHIP the side on top
//  - for TF_ON_TF the non-moving side
//  - for TF_ON_MISSION the mission
//  - for LAND the land area
//  - for SUPPLY the side being fired from.
        public sides DefenderSide = sides.Allies;
        protected bool _postProcessComplete = false;

        public sides AttackerSide 
        {
            get
            {
                if (DefenderSide == sides.Allies)
                    return sides.Japan;
                return sides.Allies;
            }
            // Any value other than Allies makes Allies the defender.
            set
            {
                if (value == sides.Allies)
                    DefenderSide = sides.Japan;
                else
                    DefenderSide = sides.Allies;
            }
        }

        public Battle(string battletype) : base(battletype)
        {
        }

        /// <summary>
        /// The base versions only mark post-processing complete.
        /// </summary>
        public virtual void PostProcess(ResolutionStep resStep)
        {
            _postProcessComplete = true;
        }

        public virtual void PostProcess(PBEM_BattleTurn battleTurn)
        {
            _postProcessComplete = true;
        }
        /// <summary>
        /// Stub for PreProcess method for Battle.
        /// </summary>
        /// <returns>returns true if _pBattle should be replaced</returns>
        public virtual bool PreProcess()
        {
            return false;
        }
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, "DefenderSide", DefenderSide.ToString());
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            if (ciCompare.Compare(AttrName, "DefenderSide") == 0)
            {
                // Enum.Parse here is case-sensitive and throws on a name that is not a member of
                // sides.
                DefenderSide = (sides)Enum.Parse(typeof(sides), AttrValue);
            }
            else
            {
                base.SetAttribute(AttrName, AttrValue);
            }
        }

        public override void WriteNode(XmlWriter writer)
        {
            writer.WriteStartElement(this.tag);
            WriteAttributes(writer);
            writer.WriteEndElement();
        }

        // NOTE clients will be instances of the derived class based on the type.
        public override void WriteNode(System.IO.BinaryWriter writer)
        {
            // The binary form starts with a 16-bit type code taken from the tag. Attributes and
            // children must follow in this order.
            UInt16 tType = (UInt16)LookupTag(tag);
            writer.Write(tType);                                    // write battle type

            WriteAttributes(writer);

            WriteChildren(writer);
        }

        /// <summary>
        /// Returns false only when XmlWriter.Create returns null; write errors surface as
        /// exceptions. Closing the writer leaves the stream open with these settings, so the caller
        /// can still read it.
        /// </summary>
        public virtual bool WriteToStream(System.IO.MemoryStream stream)
        {
            bool bResult = false;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.NewLineOnAttributes = true;
            XmlWriter writer = XmlWriter.Create(stream, settings);
            if (writer != null)
            {
                WriteNode(writer);

                writer.Flush();
                writer.Close();
                bResult = true;
            }
            return bResult;
        }
    }
}
