/*
 * Defines a fixed catalog of amino acid residues keyed by one-letter code, each with its
 * monoisotopic residue mass. It also holds '<' and '>' as zero-mass N- and C-terminus markers,
 * which peptide arrays place at their ends. The constructor is private, so instances come from the
 * catalog or from Json.NET deserialization. GetAA is the checked lookup, and equality compares
 * only Code.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace MSAna.Utils
{
    public class AminoAcid
    {
        public readonly string Name;
        public readonly string ShortName;
        public readonly char Code;
        public readonly double MonoMass;

        public static readonly Dictionary<char, AminoAcid> AvailableAA = new Dictionary<char, AminoAcid> {
            {'A', new AminoAcid('A',"Ala","Alanine",71.037114)},
            {'R', new AminoAcid('R',"Arg","Arginine",156.101111)},
            {'N', new AminoAcid('N',"Asn","Asparagine",114.042927)},
            {'D', new AminoAcid('D',"Asp","Aspartic acid",115.026943)},
            {'C', new AminoAcid('C',"Cys","Cysteine",103.009185)},
            {'E', new AminoAcid('E',"Glu","Glutamic acid",129.042593)},
            {'Q', new AminoAcid('Q',"Gln","Glutamine",128.058578)},
            {'G', new AminoAcid('G',"Gly","Glycine",57.021464)},
            {'H', new AminoAcid('H',"His","Histidine",137.058912)},
            {'K', new AminoAcid('K',"Lys","Lysine",128.094963)},
            {'M', new AminoAcid('M',"Met","Methionine",131.040485)},
            {'F', new AminoAcid('F',"Phe","Phenylalanine", 147.068414)},
            {'P', new AminoAcid('P',"Pro","Proline",97.052764)},
            {'S', new AminoAcid('S',"Ser","Serine",87.032028)},
            {'T', new AminoAcid('T',"Thr","Threonine",101.047679)},
            {'W', new AminoAcid('W',"Trp","Tryptophane",186.079313)},
            {'Y', new AminoAcid('Y',"Tyr","Tyrosine",163.06332)},
            {'V', new AminoAcid('V',"Val","Valine", 99.068414)},
            {'I', new AminoAcid('I',"Ile","Isoleucine",113.084064)},
            {'L', new AminoAcid('L',"Leu","Leucine",113.084064)},
            {'U', new AminoAcid('U',"Sec","Selenocysteine",150.95363340500)},
            {'O', new AminoAcid('O',"Pyl","Pyrrolysine",237.147730)},

            {'<', new AminoAcid('<',"","N-Terminus",0.0)},
            {'>', new AminoAcid('>',"","C-Terminus",0.0)},
        };

        /// <summary>
        /// Throws a plain Exception, rather than returning null, for any code not in AvailableAA.
        /// </summary>
        public static AminoAcid GetAA(char code) {
            AminoAcid temp;
            if( !AvailableAA.TryGetValue(code, out temp))
            {
                throw new System.Exception("Unknown amino acid Code " + code);
            }
            return temp;
        }

        /// <summary>
        /// Json.NET can build instances through this constructor. It matches parameters to JSON
        /// property names without regard to case, so the "ShortName" that ToJson writes reaches
        /// Shortname.
        /// </summary>
        [JsonConstructor]
        private AminoAcid(char Code, string Shortname, string Name, double MonoMass)
        {
            this.Name = Name;
            this.ShortName = Shortname;
            this.Code = Code;
            this.MonoMass = MonoMass;
        }

        /// <summary>
        /// Writes the four fields in a fixed order; Json.NET writes Code as a one-character string.
        /// </summary>
        public string ToJson()
        {
            StringWriter sw = new StringWriter();
            var writer = new JsonTextWriter(sw);

            writer.WriteStartObject();

            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            writer.WritePropertyName("ShortName");
            writer.WriteValue(this.ShortName);

            writer.WritePropertyName("Code");
            writer.WriteValue(this.Code);

            writer.WritePropertyName("MonoMass");
            writer.WriteValue(this.MonoMass);

            writer.WriteEndObject();

            return sw.ToString();
        }

        public override bool Equals(object obj)
        {
            // If parameter is null or not an amino acid, return false.
            if (!(obj is AminoAcid))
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

            AminoAcid that = obj as AminoAcid;
            // Two instances with the same Code are equal even if their name or mass differ.
            if (!this.Code.Equals(that.Code))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sums the hashes of all four fields. AvailableAA holds one instance per code, so
            // catalog entries that are equal also hash alike.
            return 0 + this.Name.GetHashCode() + this.ShortName.GetHashCode() +
                this.Code.GetHashCode() +
                                    this.MonoMass.GetHashCode();
        }

    }
}
