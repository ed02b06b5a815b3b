/*
 * Extends Spectrum with a peptide, a protein set and decoy and synthetic flags, and moves the
 * whole record to and from JSON. ToJson writes the properties in one fixed order. The string
 * constructor reads them back by position, not by name, so the two must change together:
 * reordering, dropping or inserting a property breaks parsing. Peptide holds '<' and '>' terminus
 * markers around the residues, which SetSequence adds and GetSequence strips through
 * ChemicalUtils.FormatPeptideSequence. Annotations is neither copied nor serialized.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MSAna.Utils;

namespace MSAna.Core
{   
    public class AnnotatedSpectrum : Spectrum
    {
        public PeptideAcid[] Peptide { get; set; }
        public HashSet<string> Proteins { get; set; }
        public Boolean Decoy { get; set; }
        public Boolean Synthetic { get; set; }
        /// <summary>
        /// Peak index to its annotation; null until the spectrum is annotated.
        /// </summary>
        public Dictionary<int, PeakAnnotation> Annotations { get; set; }

        /// <summary>
        /// Starts with an empty peptide and an empty protein set; Annotations stays null.
        /// </summary>
        public AnnotatedSpectrum() : base()
        {
            this.Peptide = new PeptideAcid[0];
            this.Proteins = new HashSet<string>();
            this.Decoy = false;
            this.Synthetic = false;
        }

        /// <summary>
        /// The base copy rebuilds Peaks from Masses. The peptide array and protein set are new
        /// containers, so adding a protein or reassigning a peptide position in the copy leaves the
        /// source unchanged. Annotations is left null.
        /// </summary>
        public AnnotatedSpectrum(AnnotatedSpectrum spectrum) :
            base(spectrum)
        {
            this.Peptide = new PeptideAcid[spectrum.Peptide.Count()];
            Array.Copy(spectrum.Peptide, this.Peptide, spectrum.Peptide.Count());
            this.Proteins = new HashSet<string>(spectrum.Proteins);
            this.Decoy = spectrum.Decoy;
            this.Synthetic = spectrum.Synthetic;
        }
        
        /// <summary>
        /// Parses only the layout ToJson produces. Each scalar is read with a Read that moves onto
        /// the property name, then a ReadAsX that returns the value. Each array needs two Reads,
        /// for the name and then StartArray, before its loop. A missing or null scalar makes the
        /// nullable cast throw InvalidOperationException. The implicit base constructor runs first,
        /// so its defaults are overwritten here.
        /// </summary>
        public AnnotatedSpectrum(string json)
        {
            var reader = new JsonTextReader(new StringReader(json));
            
            // Moves onto StartObject and then the "Peptide" name.
            reader.Read();
            reader.Read();

            // Moves onto the StartArray of Peptide.
            reader.Read();

            List<PeptideAcid> pepList = new List<PeptideAcid>();
            string s;
            // Each array loop stops on the EndArray token, where ReadAsString returns null; a JSON
            // null inside the array does not end it.
            while ((s = reader.ReadAsString()) != null || reader.TokenType != JsonToken.EndArray){
                // Each element is the string that ToJson built from acid.ToJson().
                pepList.Add(new PeptideAcid(s));
            }
            this.Peptide = pepList.ToArray();

            reader.Read();
            reader.Read();
            this.Proteins = new HashSet<string>();
            while ((s = reader.ReadAsString()) != null || reader.TokenType != JsonToken.EndArray){
                this.Proteins.Add(s);
            }

            reader.Read();

            this.Decoy = (bool)(reader.ReadAsBoolean());

            reader.Read();

            this.Synthetic = (bool)(reader.ReadAsBoolean());

            reader.Read();

            this.Scan = (int)(reader.ReadAsInt32());
            
            reader.Read();

            this.Title = reader.ReadAsString();

            reader.Read();

            this.RetentionTime = (double)(reader.ReadAsDouble());
            
            reader.Read();

            // Read as a decimal so values beyond the Int32 range survive, then narrowed to long.
            this.spectrumID = (long)(reader.ReadAsDecimal());

            reader.Read();

            this.libraryID = (int)(reader.ReadAsInt32());

            reader.Read();

            this.UnchargedPrecursor = (double)(reader.ReadAsDouble());

            reader.Read();

            this.PrecursorMZ = (double)(reader.ReadAsDouble());

            reader.Read();

            // Charge was written from a short and comes back through an integer read.
            this.Charge = (short)(reader.ReadAsInt32());

            reader.Read();
            reader.Read();

            this.Peaks = new Dictionary<int, double>();

            int? peakIdx;
            // Peaks arrives as a flat list of alternating index and intensity, e.g. [5001234,
            // 12.5, 7000000, 3.0] gives two entries; Add throws on a repeated index.
            while ((peakIdx = reader.ReadAsInt32()) != null || reader.TokenType != JsonToken.EndArray)
            {
                double? peakIntens = reader.ReadAsDouble();
                this.Peaks.Add((int)peakIdx,(double)(peakIntens));
            }

            reader.Read();
            reader.Read();

            // The SortedSet orders the masses itself and drops duplicates, so the order in the
            // JSON does not matter here.
            this.Masses = new SortedSet<double>();
            double? peakMass;
            while ((peakMass = reader.ReadAsDouble()) != null || reader.TokenType != JsonToken.EndArray)
            {
                this.Masses.Add((double)peakMass);
            }
            reader.Read();
            reader.Read();

            var viewlist = new List<ushort>();

            int? val;
            while ((val = reader.ReadAsInt32()) != null || reader.TokenType != JsonToken.EndArray)
            {
                viewlist.Add((ushort)val);
            }
            // View takes whatever length the JSON holds, which need not be Spectrum.BINCOUNT.
            this.View = viewlist.ToArray();
        }

        /// <summary>
        /// The property order here is exactly the order the string constructor expects.
        /// </summary>
        public string ToJson()
        {
            StringWriter sw = new StringWriter();
            var writer = new JsonTextWriter(sw);

            writer.WriteStartObject();

            writer.WritePropertyName("Peptide");
            writer.WriteStartArray();
            foreach(var acid in this.Peptide)
            {
                // Each acid is nested as a JSON string that holds its own JSON, not as an object.
                writer.WriteValue(acid.ToJson());
            }
            writer.WriteEndArray();

            writer.WritePropertyName("Proteins");
            writer.WriteStartArray();
            foreach (var prot in this.Proteins){
                writer.WriteValue(prot);
            }
            writer.WriteEndArray();

            writer.WritePropertyName("Decoy");
            writer.WriteValue(this.Decoy);
            
            writer.WritePropertyName("Synthetic");
            writer.WriteValue(this.Synthetic);

            writer.WritePropertyName("Scan");
            writer.WriteValue(this.Scan);

            writer.WritePropertyName("Title");
            writer.WriteValue(this.Title);
            
            writer.WritePropertyName("RetentionTime");
            writer.WriteValue(this.RetentionTime);
            
            writer.WritePropertyName("spectrumID");
            writer.WriteValue(this.spectrumID);
            
            writer.WritePropertyName("libraryID");
            writer.WriteValue(this.libraryID);
            
            writer.WritePropertyName("UnchargedPrecursor");
            writer.WriteValue(this.UnchargedPrecursor);
            
            writer.WritePropertyName("PrecursorMZ");
            writer.WriteValue(this.PrecursorMZ);

            writer.WritePropertyName("Charge");
            writer.WriteValue(this.Charge);

            writer.WritePropertyName("Peaks");
            writer.WriteStartArray();
            // Each dictionary entry is flattened into two consecutive array values, key then
            // intensity.
            foreach(var peak in this.Peaks)
            {
                writer.WriteValue(peak.Key);
                writer.WriteValue(peak.Value);
            }
            writer.WriteEndArray();

            writer.WritePropertyName("Masses");
            writer.WriteStartArray();
            foreach (var mass in this.Masses)
            {
                writer.WriteValue(mass);
            }
            writer.WriteEndArray();

            writer.WritePropertyName("View");
            writer.WriteStartArray();
            foreach (var vi in this.View)
            {
                writer.WriteValue(vi);
            }
            writer.WriteEndArray();

            writer.WriteEndObject();

            return sw.ToString();
        }

        /// <summary>
        /// Returns the residue letters without the terminus markers.
        /// </summary>
        public string GetSequence()
        {
            return ChemicalUtils.FormatPeptideSequence(this.Peptide);
        }


        /// <summary>
        /// Empty or whitespace-only input leaves Peptide unchanged. Otherwise "PEPTIDE" becomes
        /// "&lt;PEPTIDE&gt;" and a 9-element array, one PeptideAcid per character, markers
        /// included.
        /// </summary>
        public void SetSequence(string peptide)
        {
            peptide = peptide.Trim();
            if (peptide.Length<1)
            {
                return;
            }
            peptide = "<" + peptide + ">";
            char[] charr = peptide.ToCharArray();
            this.Peptide = new PeptideAcid[charr.Length];
            for (int i = 0; i<charr.Length;i++)
            {
                this.Peptide[i] = new PeptideAcid(charr[i]);
            }
        }

        /// <summary>
        /// Sums the member hashes. Peptide contributes its array reference hash, so two spectra
        /// with equal sequences in different arrays usually hash differently. Equals is not
        /// overridden, so equality stays by reference.
        /// </summary>
        public override int GetHashCode()
        {
            return 0+ this.libraryID.GetHashCode()+
                this.spectrumID.GetHashCode()+
                this.Decoy.GetHashCode()+
                this.Synthetic.GetHashCode()+
                this.Peptide.GetHashCode();
        }
        
    }
}
