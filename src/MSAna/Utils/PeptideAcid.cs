/*
 * Represents one position of a peptide: an amino acid plus the modifications on it. It can be
 * built from a residue code, from objects, or from a JSON string. ToJson writes an object whose
 * array holds each modification's own JSON as a string value, and the string constructor reads
 * exactly that layout back. Equality and hashing ignore the order of the modifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MSAna.Utils
{
    public class PeptideAcid
    {
        public AminoAcid AminoAcid { get; set; }
        public List<Modification> Modifications { get; set; }

        /// <summary>
        /// Newtonsoft.Json matches these parameter names to the properties. The modifications are
        /// copied into a new list, so the caller's collection is not shared, and a null sequence
        /// throws.
        /// </summary>
        [JsonConstructor]
        public PeptideAcid(AminoAcid AminoAcid, IEnumerable<Modification> Modifications)
        {
            this.AminoAcid = AminoAcid;

            this.Modifications = new List<Modification>();
            foreach (Modification modification in Modifications)
            {
                this.Modifications.Add(modification);
            }
        }

        /// <summary>
        /// Reads by position, not by name. The first two Read calls pass StartObject and the
        /// "AminoAcid" name, and the next two pass the "Modifications" name and StartArray. Only
        /// the property order that ToJson writes works.
        /// </summary>
        public PeptideAcid(string json)
        {
            StringReader stringReader = new StringReader(json);
            JsonTextReader jsonReader = new JsonTextReader(stringReader);

            jsonReader.Read(); jsonReader.Read();
            // Only the first character of the stored code is used.
            AminoAcid = AminoAcid.GetAA(jsonReader.ReadAsString().ToCharArray().First<char>());

            jsonReader.Read(); jsonReader.Read();
            Modifications = new List<Modification>();
            while (true)
            {
                string mod = jsonReader.ReadAsString();
                // At the end of the array, ReadAsString returns null and leaves EndArray as the
                // current token, so this check comes before the add.
                if (jsonReader.TokenType.Equals(JsonToken.EndArray))
                {
                    break;
                }
                Modifications.Add(new Modification(mod));
            }
        }

        public string ToJson()
        {
            StringWriter stringWriter = new StringWriter();
            JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter);

            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("AminoAcid");
            jsonWriter.WriteValue(this.AminoAcid.Code);
            jsonWriter.WritePropertyName("Modifications");
            jsonWriter.WriteStartArray();
            foreach (Modification mod in this.Modifications)
            {
                // Each modification's JSON is nested as an escaped string, not as a child object.
                jsonWriter.WriteValue(mod.ToJson());
            }
            jsonWriter.WriteEndArray();
            jsonWriter.WriteEndObject();

            return stringWriter.ToString();
        }

        public PeptideAcid(char aacode, IEnumerable<Modification> modifications)
        {
            AminoAcid = AminoAcid.GetAA(aacode);
            Modifications = new List<Modification>();
            foreach (Modification mod in modifications)
            {
                Modifications.Add(mod);
            }
        }

        public PeptideAcid(char aacode)
        {
            AminoAcid = AminoAcid.GetAA(aacode);
            Modifications = new List<Modification>();
        }

        public bool HasModification()
        {
            return (this.Modifications.Count > 0);
        }

        public bool HasModification(int unimod)
        {
            foreach (Modification mod in Modifications)
            {
                if (mod.Unimod.Equals(unimod))
                {
                    return true;
                }
            }
            return false;
        }

        public override bool Equals(Object obj)
        {
            if ((obj as PeptideAcid) == null)
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            PeptideAcid other = obj as PeptideAcid;

            if (!this.AminoAcid.Code.Equals(other.AminoAcid.Code))
            {
                return false;
            }

            // Sorts both lists with the default comparer of Modification, so duplicates count but
            // order does not.
            if (!this.Modifications.OrderBy(x => x).SequenceEqual(other.Modifications.OrderBy(y => y)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A sum of hashes does not depend on order, which keeps it consistent with the
        /// order-insensitive Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;

            result += this.AminoAcid.GetHashCode();

            foreach (Modification modification in this.Modifications)
            {
                result += modification.GetHashCode();
            }

            return result;
        }

        public override string ToString()
        {
            string modstr = "";
            if (this.Modifications.Count > 0)
            {
                modstr = "[";
                bool flag = true;
                foreach (Modification modification in this.Modifications)
                {
                    if (flag)
                    {
                        flag = false;
                    }
                    else
                    {
                        modstr += "|";
                    }
                    // For example, a residue M with one modification of delta 15.9949 prints as
                    // "M[16]".
                    modstr += Math.Round(modification.DeltaMonoMass);
                }
                modstr += "]";
            }
            return this.AminoAcid.Code + modstr;
        }
    }
}
