using System;
using System.Xml;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// One ship's torpedo attack on one enemy ship during a surface action.
    /// The hits and damage are computed when the attack is made; the damage is
    /// added to the target's pending damage, applied when the round is wrapped up.
    /// </summary>
    public class StSTorpedoAttack : StSBattle
    {
        public uint numTorpHits;

        public StSTorpedoAttack()
            : base("StSTorpedo")
        {
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "numTorpHits") == 0)
            {
                numTorpHits = uint.Parse(AttrValue);
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "numTorpHits", numTorpHits.ToString());
        }

        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            writer.Write((UInt16)numTorpHits);
        }

        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            base.ReadAttributes(reader);
            numTorpHits = reader.ReadUInt16();
        }

        /// <summary>
        /// Each working tube fires one torpedo. Fast targets and long ranges make hits
        /// rarer; belt armour reduces the damage of a hit (as for aerial torpedoes).
        /// </summary>
        public override void CalcResults(GameNode gameNode)
        {
            numTorpHits = 0;
            damage = 0;
            if (FiringShip == null || TargetShip == null)
                return;

            uint numTorps = (uint)(FiringShip.NumTT * Math.Max(0.0, 1.0 - FiringShip.DamagePct));

            double toHit;
            if (TargetShip.FunctionalSpeed > 30)
                toHit = 0.15;
            else if (TargetShip.FunctionalSpeed > 22)
                toHit = 0.20;
            else if (TargetShip.FunctionalSpeed > 14)
                toHit = 0.25;
            else if (TargetShip.FunctionalSpeed > 6)
                toHit = 0.35;
            else
                toHit = 0.50;

            if (CombatRange >= 20000)
                toHit *= 0.3;
            else if (CombatRange >= 10000)
                toHit *= 0.6;
            toHit *= 0.5 * FiringShip.CombatEfficiency;            // a spread of torpedoes, not an aimed drop

            double armorEff = 1.0;
            if (TargetShip.BeltArmor > 1)
                armorEff = 1 + Math.Log(TargetShip.BeltArmor, Math.E);

            for (uint t = 0; t < numTorps; t++)
            {
                if (gameNode.rand.NextDouble() < toHit)
                {
                    numTorpHits++;
                    damage += (uint)(gameNode.BellCurve2Dice() * 400.0 / armorEff);
                }
            }
        }

        public override void ApplyDamageToShip()
        {
            if (TargetShip != null && bDamageApplied == false)
            {
                TargetShip.AddPendingDamage(damage);
                TargetShip.TorpedoHits += numTorpHits;
                TargetShip.ShowDamageRecap = true;
                if (TargetShip.DisplayButton != null)
                {
                    TargetShip.DisplayButton.UpdateDamageRecapDisplay();
                    TargetShip.DisplayButton.UpdateDisplay();
                }
                if (TargetShip._battleLink != null)
                {
                    TargetShip._battleLink._numTorpHits += (int)numTorpHits;
                }
                bDamageApplied = true;
            }
        }
    }
}
