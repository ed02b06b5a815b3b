/*
 * Holds every setting a search uses, either as the defaults set by the parameterless constructor
 * or as values passed positionally to the full constructor. StringCombine turns the fields into
 * one string in a fixed order with no separators. GetCryptoHash hashes that string with MD5, so
 * two objects with equal field values give the same hex text. Both ion arrays must be non-null
 * before hashing, because StringCombine iterates over them and a null array throws
 * NullReferenceException.
 */
using MSAna.Utils;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MSAna.Core
{
    /// <summary>
    /// Search settings, with defaults set in the parameterless constructor. GetCryptoHash gives a
    /// fingerprint so equal settings can be recognised.
    /// </summary>
    public class SearchParameters
    {
        public Tolerance PrecursorMassTolerance;
        public Tolerance FragmentMassTolerance;
        public Ion[] ScoringIons;
        public string DecoyGeneration;
        public int ShiftNumber;
        public double CorrelationThreshold;
        public bool PeakShadowing;
        public Tolerance ShadowWindow;
        public bool PerformOpenSearch;
        public bool LimitOpenSearch;
        public double OpenSimilarityTolerance;
        public int PeakPickingDepth;
        /// <summary>
        /// No constructor parameter sets this, so it stays 100.0 unless assigned afterwards. It is
        /// still part of the hash.
        /// </summary>
        public double PeakPickingWindowSize = 100.0;
        public bool RemovePrecursorIons;
        public bool RemoveSmallIons;
        public bool RemoveUnAnnotated;
        public string PeakTransformation;
        public Ion[] AnnotationIons;
        public int AnnotationNeutralLosses;
        public int AnnotationIsotopes;
        public MStype FragmentationType;
        public bool DumpAnnotationOutput;
        public bool DumpSearchOutput;

        public SearchParameters()
        {
            // Defaults are 10 ppm for precursors and 20 ppm for fragments. Only each tolerance's
            // Value and Unit reach the hash.
            PrecursorMassTolerance = new Tolerance(10, "ppm");
            FragmentMassTolerance = new Tolerance(20, "ppm");
            // Scoring and annotation ion lists are both resolved for HCD, matching the default
            // FragmentationType.
            ScoringIons = IonMethods.GetIonsFromList(new[] { "standard ions" }, MStype.HCD).ToArray();
            DecoyGeneration = "Random Sequence";
            ShiftNumber = 1;
            CorrelationThreshold = 0.5;
            PeakShadowing = false;
            ShadowWindow = new Tolerance(100, "DA");
            PerformOpenSearch = false;
            LimitOpenSearch = true;
            OpenSimilarityTolerance = 0.5;
            PeakPickingDepth = 15;
            RemovePrecursorIons = true;
            RemoveSmallIons = true;
            RemoveUnAnnotated = false;
            PeakTransformation = "Normalize Sum";
            AnnotationIons = IonMethods.GetIonsFromList(new[] { "all ions" }, MStype.HCD).ToArray();
            AnnotationNeutralLosses = 3;
            AnnotationIsotopes = 2;
            FragmentationType = MStype.HCD;
            DumpAnnotationOutput = false;
            DumpSearchOutput = false;

        }

        /// <summary>
        /// Each argument is copied straight into its field with no checks. Array arguments are
        /// stored by reference, so changing the caller's array later also changes StringCombine's
        /// output and the hash. PeakPickingWindowSize keeps its initializer value here.
        /// </summary>
        public SearchParameters(Tolerance ms1Tol,
            Tolerance ms2Tol,
            Ion[] scoringIons,
            string decoyGeneration,
            int shiftNumber,
            double corrThreshold,
            bool peakShadowing,
            Tolerance shadowingWindow,
            bool searchOpen,
            bool limitMods,
            double openThreshold,
            int nrPickedPeaks,
            bool removePrecursor,
            bool removeSmallIons,
            bool removeUnAnnotated,
            string peakTransformation,
            Ion[] annotationIons,
            int annotationsNL,
            int annotationC13,
            MStype fragmentationType,
            bool dumpAnnotation,
            bool dumpSearch)
        {
            PrecursorMassTolerance = ms1Tol;
            FragmentMassTolerance = ms2Tol;
            ScoringIons = scoringIons;
            DecoyGeneration = decoyGeneration;
            ShiftNumber = shiftNumber;
            CorrelationThreshold = corrThreshold;
            PeakShadowing = peakShadowing;
            ShadowWindow = shadowingWindow;
            PerformOpenSearch = searchOpen;
            // The limitMods argument feeds LimitOpenSearch, and openThreshold feeds
            // OpenSimilarityTolerance. The parameter names do not match the field names, so check
            // the argument position when calling.
            LimitOpenSearch = limitMods;
            OpenSimilarityTolerance = openThreshold;
            // The nrPickedPeaks argument becomes PeakPickingDepth, whose default is 15.
            PeakPickingDepth = nrPickedPeaks;
            RemovePrecursorIons = removePrecursor;
            RemoveSmallIons = removeSmallIons;
            RemoveUnAnnotated = removeUnAnnotated;
            PeakTransformation = peakTransformation;
            AnnotationIons = annotationIons;
            AnnotationNeutralLosses = annotationsNL;
            AnnotationIsotopes = annotationC13;
            FragmentationType = fragmentationType;
            DumpAnnotationOutput = dumpAnnotation;
            DumpSearchOutput = dumpSearch;
        }

        /// <summary>
        /// MD5 of the UTF-8 text from StringCombine, returned as 32 lowercase hex characters.
        /// </summary>
        public string GetCryptoHash()
        {
            // A new MD5 instance is created for each call and disposed when the using block ends.
            using (MD5 md5Hash = MD5.Create())
            {
                var input = StringCombine();
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                // For MD5's 16 bytes, BitConverter gives 16 uppercase hex pairs joined by dashes.
                // Removing the dashes and lowercasing the result leaves the 32-character string.
                return BitConverter.ToString(data).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// The order of appends defines the hash. Reordering, adding or removing a field changes
        /// the fingerprint of every existing set of settings.
        /// </summary>
        public string StringCombine()
        {
            var sb = new StringBuilder();
            // The value text is followed directly by the unit text. The next field is appended
            // with no delimiter between them.
            sb.Append(PrecursorMassTolerance.Value);
            sb.Append(PrecursorMassTolerance.Unit);
            sb.Append(FragmentMassTolerance.Value);
            sb.Append(FragmentMassTolerance.Unit);
            foreach (var ion in ScoringIons)
            {
                // Append(object) writes each Ion's ToString text. The same ions in a different
                // array order therefore produce a different string and a different hash.
                sb.Append(ion);
            }
            sb.Append(DecoyGeneration);
            sb.Append(ShiftNumber);
            // Doubles are appended with current-culture formatting, so hashes compare only between
            // runs that share a culture.
            sb.Append(CorrelationThreshold);
            // Booleans are appended as "True" or "False".
            sb.Append(PeakShadowing);
            sb.Append(ShadowWindow.Value);
            sb.Append(ShadowWindow.Unit);
            sb.Append(PerformOpenSearch);
            sb.Append(LimitOpenSearch);
            sb.Append(OpenSimilarityTolerance);
            sb.Append(PeakPickingDepth);
            // This field is hashed even though neither constructor sets it, so assigning it
            // afterwards changes the fingerprint.
            sb.Append(PeakPickingWindowSize);
            sb.Append(RemovePrecursorIons);
            sb.Append(RemoveSmallIons);
            sb.Append(RemoveUnAnnotated);
            sb.Append(PeakTransformation);
            foreach (var ion in AnnotationIons)
            {
                // Annotation ions come after PeakTransformation. An element moved from ScoringIons
                // to AnnotationIons shifts position in the string and changes the hash.
                sb.Append(ion);
            }
            sb.Append(AnnotationNeutralLosses);
            sb.Append(AnnotationIsotopes);
            // The enum is appended by its name, for example "HCD" for the default.
            sb.Append(FragmentationType);
            sb.Append(DumpAnnotationOutput);
            sb.Append(DumpSearchOutput);
            // Values run together with nothing between them. The result is only suitable for
            // hashing, not for parsing back into settings.
            return sb.ToString();
        }
    }
}
