/*
 * Describes a mass modification by its Unimod accession, name, monoisotopic mass shift, allowed
 * position and allowed residues. ModTable is a fixed catalog of these, keyed by name. Equals and
 * GetHashCode use only Unimod. ToJson and the string constructor form a round trip that reads
 * properties by position, so their order must stay in step. CheckSite decides whether a given
 * AminoAcid may carry the modification.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Converters;

namespace MSAna.Utils
{
    public class Modification
    {
        /// <summary>
        /// Member names match the one-letter codes of the twenty standard residues, so SiteFromChar
        /// and CheckSite can parse a residue code straight into a site. Any matches every residue,
        /// the terminus markers included.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ModSite : byte { A, R, N, D, C, E, Q, G, H, K, M, F, P, S, T, W, Y, V, I, L, Any}
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ModPosition : byte { NTerm, CTerm, Anywhere}
        public readonly int Unimod;
        public readonly string Name;
        public readonly double DeltaMonoMass;
        public readonly ModPosition Position;
        /// <summary>
        /// The constructor stores the caller's set itself, so later changes the caller makes to it
        /// show through here.
        /// </summary>
        public readonly HashSet<ModSite> Sites;

        /// <summary>
        /// Unimod accessions of the modifications that the annotation rules ask for.
        /// </summary>
        public static class PSI_MOD
        {
            /// <summary>
            /// Matches the accession of the Carbamidomethyl entry in ModTable. Oxidation likewise
            /// matches its entry, while Phospho has no entry there.
            /// </summary>
            public const int C3H5NS = 4;
            public const int Phospho = 21;
            public const int Oxidation = 35;
        }

        /// <summary>
        /// Carbamyl lists all twenty residues instead of Any, so it matches every standard residue
        /// but not the terminus markers. Acetyl and Amidated use Any with a terminal Position.
        /// Deamidation and Amidated share a mass shift but differ in Unimod, so they are not equal.
        /// </summary>
        public static readonly Dictionary<string, Modification> ModTable = new Dictionary<string, Modification>(){
            {"Carbamidomethyl", new Modification(4,"Carbamidomethyl",57.021464,Modification.ModPosition.Anywhere,new HashSet<ModSite>(){ ModSite.C})},
            {"Propionamide", new Modification(24,"Propionamide",71.037114,Modification.ModPosition.Anywhere,new HashSet<ModSite>(){ ModSite.C})},
            {"Deamidation", new Modification(7,"Deamidation",0.984016,Modification.ModPosition.Anywhere,new HashSet<ModSite>(){ ModSite.N, ModSite.Q})},
            {"Methyl", new Modification(34,"Methyl",14.015650,Modification.ModPosition.Anywhere, new HashSet<ModSite>(){ ModSite.D, ModSite.E})},
            {"Carbamyl", new Modification(5,"Carbamyl",43.005814,Modification.ModPosition.Anywhere,
                new HashSet<ModSite>(){ ModSite.A, ModSite.R, ModSite.N, ModSite.D, ModSite.C, ModSite.E, ModSite.Q, ModSite.G, ModSite.H, ModSite.K, ModSite.M, ModSite.F, ModSite.P, ModSite.S, ModSite.T, ModSite.W, ModSite.Y, ModSite.V, ModSite.I, ModSite.L})},
            {"Oxidation", new Modification(35,"Oxidation",15.994915,Modification.ModPosition.Anywhere, new HashSet<ModSite>(){ModSite.H, ModSite.M, ModSite.P, ModSite.W, ModSite.R, ModSite.Y, ModSite.K, ModSite.C})},
            {"Acetyl", new Modification(1,"Acetyl",42.010565,Modification.ModPosition.NTerm, new HashSet<ModSite>(){ModSite.Any})},
            {"Amidated", new Modification(30,"Amidated",0.984016,Modification.ModPosition.CTerm, new HashSet<ModSite>(){ModSite.Any})}
        };
            
        public Modification(int unimod, string name, double deltaMass, ModPosition position, HashSet<ModSite> sites)
        {
            this.Unimod = unimod;
            this.Name = name;
            this.DeltaMonoMass = deltaMass;
            this.Position = position;
            this.Sites = sites;
        }
        public override bool Equals(object obj)
        {
            // If parameter is null or not a modification, return false.
            if (!(obj is Modification))
            {
                return false;
            }

            // Optimization for a common success case.
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            // Return true if the fields match.
            // Note that the base class is not invoked because it is
            // System.Object, which defines Equals as reference equality.

            Modification that = obj as Modification;
            if (!this.Unimod.Equals(that.Unimod))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Equals compares only Unimod, so only Unimod contributes to the hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Unimod.GetHashCode();
        }

        /// <summary>
        /// Parses only ToJson's layout: StartObject, then for each scalar a Read onto the property
        /// name and a ReadAsX for its value, then the Sites name and StartArray before the loop.
        /// Enum.Parse is case-sensitive, accepts either a member name or a numeric value, and
        /// throws on anything else.
        /// </summary>
        public Modification(string json)
        {
            var reader = new JsonTextReader(new StringReader(json));

            reader.Read();

            reader.Read();
            this.Unimod = (int)(reader.ReadAsInt32());
            reader.Read();
            this.Name = reader.ReadAsString();
            reader.Read();
            this.DeltaMonoMass = (double)(reader.ReadAsDouble());
            reader.Read();
            this.Position = (ModPosition)Enum.Parse(typeof(ModPosition), reader.ReadAsString());
            reader.Read();

            reader.Read();
            this.Sites = new HashSet<ModSite>();
            string s;
            // Ends on the EndArray token, where ReadAsString returns null.
            while ((s = reader.ReadAsString()) != null || reader.TokenType != JsonToken.EndArray)
            {
                this.Sites.Add((ModSite)Enum.Parse(typeof(ModSite), s));
            }

        }

        public string ToJson()
        {
            StringWriter sw = new StringWriter();
            var writer = new JsonTextWriter(sw);

            writer.WriteStartObject();

            writer.WritePropertyName("Unimod");
            writer.WriteValue(this.Unimod);

            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            writer.WritePropertyName("DeltaMonoMass");
            writer.WriteValue(this.DeltaMonoMass);

            writer.WritePropertyName("Position");
            // Position and each site go through WriteValue(object), and the string constructor
            // parses them back with Enum.Parse.
            writer.WriteValue(this.Position);

            writer.WritePropertyName("Sites");
            writer.WriteStartArray();
            foreach (var site in this.Sites)
            {
                writer.WriteValue(site);
            }
            writer.WriteEndArray();

            writer.WriteEndObject();

            return sw.ToString();
        }

        /// <summary>
        /// TryParse ignores case. On failure it leaves the default member A, so '&lt;' yields A. A
        /// digit parses as a numeric value, e.g. '3' gives D.
        /// </summary>
        public static ModSite SiteFromChar(char oneLetterCode)
        {
            ModSite result;
            ModSite.TryParse(oneLetterCode.ToString(), true, out result);

            return result;
        }

        /// <summary>
        /// Any accepts every residue, terminus markers included. Otherwise the residue's Code must
        /// name a member listed in Sites, so Oxidation returns true for 'M' and false for 'G'.
        /// </summary>
        public bool CheckSite(AminoAcid aa)
        {
            if(this.Sites.Contains(ModSite.Any))
            {
                return true;
            }

            // Terminus markers and unknown codes match no site.
            ModSite siteCode;
            if (!ModSite.TryParse(aa.Code.ToString(), true, out siteCode))
            {
                return false;
            }

            foreach (ModSite site in this.Sites){
                if (this.Sites.Contains(siteCode))
                {
                    return true;
                }
            }
            return false;
        }

    }
}
