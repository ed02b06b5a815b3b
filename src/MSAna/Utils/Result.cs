/*
 * Holds the search outcome for one query spectrum. Candidate matches are identified by an integer
 * index, and each dictionary below stores one attribute per match under that index.
 */
using System;
using System.Collections.Generic;

namespace MSAna.Utils
{
    public class Result
    {
        public string QuerySpectrumID { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Sorted ascending, so the best score is last. Matches with equal scores share one list.
        /// </summary>
        public SortedDictionary<double, List<int>> Scores { get; set; }  // score -> match index
        public Dictionary<int, int> LibFiles { get; set; }     // match index -> value
        public Dictionary<int, int> LibScans { get; set; } // match index -> value
        public Dictionary<int, bool> IsDecoyHit { get; set; }
        public Dictionary<int, bool> IsSynthetic { get; set; }
        public Dictionary<int, double[]> AddScores { get; set; } // match index -> value
        public Dictionary<int, Tuple<int, int>> MatchedIons { get; set; } // match index -> value

        public Dictionary<int, PeptideAcid[]> Peptides { get; set; } // match index -> value

        public Dictionary<int, HashSet<string>> Proteins { get; set; }

        public int NrPeptides { get; set; }
        public int Charge { get; set; }
        public double PrecursorMZ { get; set; }
        public double RetentionTime { get; set; }
    }
}
