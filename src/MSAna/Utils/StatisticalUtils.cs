using MSAna.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MSAna.Utils
{
    public class StatisticalUtils
    {
        /// <summary>
        /// Both tables are filled by the static field initialisers below, once per process.
        /// </summary>
        private static double[][] BinomialCoefTable;
        private static double[][] KendallTauTable;

        private class BinomialCoefInit
        {
            #region Binomial Table

            ///<summary> Largest n for which binomial coefficients are stored.</summary>
            private const int NMax = 400;

            ///<summary> Fills the table of binomial coefficients row by row.</summary>
            internal BinomialCoefInit()
            {
                BinomialCoefTable = new double[NMax + 1][];
                BinomialCoefTable[0] = new double[] { 1 };
                for (int i = 1; i <= NMax; i++)
                {
                    BinomialCoefTable[i] = new double[i + 1];
                    BinomialCoefTable[i][0] = 1;
                    for (int j = 1; j <= i; j++)
                    {
                        // Builds C(i,j) = C(i-1,j-1) * i / j; for example C(4,2) = C(3,1) * 4 / 2
                        // = 6. Values are doubles, so large rows are approximate.
                        BinomialCoefTable[i][j] = BinomialCoefTable[i - 1][j - 1] * i / j;
                    }
                }
            }

            #endregion Binomial Table
        }

        private class KendallTauInit
        {
            #region Kendall Table

            ///<summary> Stores kendall tau rank correlation values. N is supposed to never exceed NMax for values taken from the table.</summary>
            private const int NMax = 170, QMax = 14366;

            /// <summary>
            /// Row n holds the cumulative fraction of permutations of n items with at most q
            /// inversions, for q from 0 to n(n-1)/2.
            /// </summary>
            internal KendallTauInit()
            {
                KendallTauTable = new double[NMax + 1][];
                KendallTauTable[0] = new double[] { (double)1 }; //Initial Length 1 is an array of length one specifying that one permutation with zero inversions can be padded to a larger array filled with zeroes yet unknown
                int mirrorQmax = 0;
                int Qmax = 1;
                BigInteger divisor = 1; // 0!=1

                //#####   the first entry is just the padded entry from entry n-1. The rest is generated manually by adding a new element to Ballot Problem style at the last position#####
                BigInteger[] dynamicSubArray = { 0 }; //This is Ballot Problem, but mirrored, counting up instead of down, because that is actually easier to implement (and makes for a better implementation) Think of it as Queue instead of Stack operation

                for (int i = 1; i <= NMax; i++)
                {
                    // mirrorQmax is the previous row's length plus i - 1. Subtracting the shifted
                    // previous row gives a sliding-window sum of width i over the previous counts.
                    mirrorQmax = Qmax + i - 1;
                    Qmax = 1 + i * (i - 1) / 2;
                    // The divisor is n!, the total number of permutations, so each cumulative
                    // count becomes a probability.
                    divisor = BigInteger.Multiply(divisor, i);
                    var currentSubArray = new BigInteger[Qmax];
                    currentSubArray[0] = 1;
                    for (int j = 1; j < Qmax; j++)
                    {
                        currentSubArray[j] = currentSubArray[j - 1];
                        if (j < dynamicSubArray.Length) //this prevents an error when calculating array values for arrays larger than the current n (and therefore n'/2<q) The array will have mostly zero value entries until enough rank list entries are added (n'/2<q)
                            currentSubArray[j] = BigInteger.Add(currentSubArray[j], dynamicSubArray[j]);
                        if (mirrorQmax - j < dynamicSubArray.Length) //uses the symmetry of the previous row to remove the entries that fall out of the window
                            currentSubArray[j] = BigInteger.Subtract(currentSubArray[j], dynamicSubArray[mirrorQmax - j]);
                    }
                    dynamicSubArray = currentSubArray;

                    KendallTauTable[i] = new double[Qmax];
                    BigInteger remainder = 0;
                    for (int j = 0; j < Qmax; j++)
                    {
                        //the running sum and the divisor are divided as doubles, because dividing large BigIntegers takes a lot longer
                        remainder = BigInteger.Add(remainder, dynamicSubArray[j]);
                        // For n = 3 the counts are 1,2,2,1 over 6 permutations, giving 1/6, 3/6,
                        // 5/6, 1.
                        KendallTauTable[i][j] = (double)remainder / (double)divisor;
                    }
                }
            }

            #endregion Kendall Table
        }

        private static BinomialCoefInit _BinomialCoefInit = new BinomialCoefInit();
        private static KendallTauInit _KendallTauInit = new KendallTauInit();

        /// <summary>
        /// p = ∑_i=k^K ((K@i)*(p_null,c+p_null,%)^i*(1-p_null,c-p_null,%)^(K-i) )
        /// K = |ions| <br/>
        /// p_null,% = (∑_m=1^N▒(∑_M=m-k^(m+k)▒〖max{(1-|▒t_m-T_M】|/tfrac ) * I_M,0 }) )/(∑_0^N▒I_M)
        /// p_null,c = total coverage / total mass observed
        /// </summary>
        public static double CalculateAnaAmandaPValue(SortedSet<double> massesA, SortedSet<double> massesB, int matches, Tolerance tolerance)
        {
            // Upper-tail binomial p-value: the chance of at least `matches` hits out of |massesA|
            // trials, when the per-trial hit chance is the fraction of the A mass range that B's
            // tolerance windows cover.
            double p = 0;
            // With no matches the result is 1. massesA must not be empty, because First and Last
            // would throw.
            if (matches < 1) return 1;
            var lowerBound = ChemicalUtils.CalculateLowerBound(massesA.First(), tolerance);
            var upperBound = ChemicalUtils.CalculateUpperBound(massesA.Last(), tolerance);
            double matchProb = CalculateCoveredMassArea(lowerBound, upperBound, massesB, tolerance) / (upperBound - lowerBound);
            int trials = massesA.Count;

            double missProb = 1 - matchProb;
            // Each term C(n,i) p^i (1-p)^(n-i) is taken in logs, so a first term that underflows
            // does not end the sum while later terms are large.
            for (int i = matches; i <= trials; i++)
            {
                double coefficient = CalculateBinomialCoefficient(trials, i);

                p += Math.Exp(Math.Log(coefficient) + i * Math.Log(matchProb) + (trials - i) * Math.Log(missProb));
            }

            // Out-of-range or NaN results become 1, and an exact 0 becomes double.Epsilon, so
            // callers never get 0.
            if (p < 0 || p > 1 || double.IsNaN(p))
                return 1;

            if (p == 0) //i wouldn't want the pValue to be stored as 0 anyway rather than smaller, especially in the case when one cannot determine 0 anyway
                return double.Epsilon;
            else
                return p;
        }

        /// <summary>
        /// Total length of the tolerance windows around the masses, clipped to [lowerBound,
        /// upperBound]. Overlapping windows are counted once by tracking the previous window's end,
        /// which relies on masses being sorted.
        /// </summary>
        public static double CalculateCoveredMassArea(double lowerBound, double upperBound, SortedSet<double> masses, Tolerance tolerance)
        {
            double totalMass = 0;
            double peakEndPos = 0; //because overlapping mass ranges can happen (see peaks with multiple assignments), the end position of the previous peak is recorded so no error happens
            foreach (var mass in masses)
            {
                // Masses more than 1 below the lower bound are skipped before their window is
                // worked out.
                if (lowerBound - mass > 1) continue;

                var end = ChemicalUtils.CalculateUpperBound(mass, tolerance);
                if (end < lowerBound)
                {
                    continue;
                }
                var start = ChemicalUtils.CalculateLowerBound(mass, tolerance);

                if (start >= lowerBound && end <= upperBound)
                {
                    if (start > peakEndPos)
                        totalMass += (end - start);
                    else
                        totalMass += end - peakEndPos;
                    peakEndPos = end;
                    continue;
                }

                if (start < lowerBound && end > lowerBound) //a peak that goes past the previous upper bound
                {
                    totalMass += end - lowerBound;
                    peakEndPos = end;
                    continue;
                }

                if (end > upperBound)
                {
                    // Sorted input means every later window also starts past the upper bound, so
                    // the loop can stop.
                    if (start >= upperBound) break;

                    // Only the part beyond the previous window's end is new.
                    totalMass += Math.Max(0, upperBound - Math.Max(start, peakEndPos));
                    peakEndPos = end;
                }
            }
            return totalMass;
        }

        private static double CalculateBinomialCoefficient(int n, int k)
        {
            if (k > n) return 0;
            if (k == n) return 1;
            if (k == n - 1 || k == 1) return n;
            // If the table is not built yet, the null-conditional length makes the comparison
            // false, so the iterative fallback is used.
            if (n < BinomialCoefTable?.Length)
                return BinomialCoefTable[n][k];
            else
                return SlowBinomialCoefficient(n, k);
        }

        ///<summary>Calculates the binomial coefficient iteratively for values outside the look-up table.</summary> <param name="n">The number of elements.</param ><param name="k">The number of chosen elements.</param >
        private static double SlowBinomialCoefficient(int n, int k)
        {
            // Uses C(n,k) = C(n,n-k) so the loop runs over the smaller k.
            if (k > n / 2)
            {
                k = n - k;
            }
            double res = 1;
            double ik = k, ni = n, i = 1;

            for (int counter = 1; counter <= k; counter++)
            {
                res *= (ni - ik + i) / i;
                i++;
            }
            if (res < 0)
            {
                res = 0;
            }

            return res;
        }

        ///<summary>Calculates the p-Value of a given Kendall tau Rank Order correlation that must be within 0 and 1. p is from 0 to 1.
        ///<br/>Choosing the type of calculation depends on the available proprocessed lookup table values, so it is void to externally set this parameter<br/>
        ///See the PhD thesis 'Uncertainty in Ranking' by Timothy Gerald Arnold (2007) <br/>
        ///PDF(Z) = 1/π ∫_(-∞)^Z exp(-T^2/2) dT = 0.5 + 0.5 * erf(T/sqrt(2))<br/>
        ///erf is the error function.<br/>
        ///Kendall's τ is given by τ = N/ ((n (n-1))/2), with N = N_s-N_d, N_s the number of concordant and N_d the number of discordant pairs and n the observation length.
        ///</summary>
        /// <param name="rankA">The first rank list as integer array. Values don't matter; the rank is determined in the sorting.</param>
        /// <param name="rankB">The second rank list as integer array. Values don't matter; the rank is determined in the sorting.</param>
        /// <returns>p-Value calculated as 1 - ∫_(-∞)^K τ_(irrelevant, since the next method address that CDF at p=val(Kendall tau rank correlation))dK</returns>
        public static double CalculateKendallTauPValue(int[] rankA, int[] rankB, bool usePermutation)
        {
            // Exact mode looks up the inversion count of rankB in the table row for n and assumes
            // rankA is in natural order. For n beyond the table it falls back to the normal
            // approximation on tau-b.
            if (KendallTauTable == null)
                throw new System.NullReferenceException(
                    "Tried to use kendall tau rank correlation calculation without initializing the look-up table.");
            double p = 0;
            var n = rankA.Length;
            if (n >= KendallTauTable.GetLength(0))
                //or n*n/2 (the length of the array for entries from 0 to n), if this cannot be limited, the Gaussian approximation must be used for large values.
                usePermutation = false;
            if (usePermutation)
            {
                var inversions = SortAndCount(rankB.ToList()).Item1;
                p = KendallTauTable[n][inversions];
            }
            else
            {
                double tauB = CalculateKendallTauB(rankA, rankB);

                //calculate the actual value of the parameter of the normal distribution
                double variance = 2.0 * (2.0 * n + 5.0) / (9.0 * n * (n - 1.0));

                p = 1 - NormalCDF(tauB / Math.Sqrt(variance));
            }

            if (p < 0 || p > 1 || double.IsNaN(p))
                return 1;

            if (p == 0) //i wouldn't want the pValue to be stored as 0 anyway rather than smaller, especially in the case when one cannot determine 0 anyway
                return double.Epsilon;
            else
                return p;
        }

        ///<summary> This is the sort and count algorithm that makes the algorithm have O(n Log(n)) runtime rather than O(n^2).
        ///</summary> <param name="input"> A list containing all ranks of elements (a sequence, like [2, 3, 14, 5,...]).</param>
        ///<returns>the inversion number of this sequence and the sorted list</returns>
        private static Tuple<int, List<int>> SortAndCount(List<int> input)
        {
            // Merge sort that also counts inversions. MergeAndCount empties the halves it is
            // given, which here are fresh GetRange copies.
            if (input.Count < 2) return new Tuple<int, List<int>>(0, input);
            int q = input.Count / 2;

            var left = input.GetRange(0, q);
            var right = input.GetRange(q, input.Count - left.Count);
            var leftMerge = SortAndCount(left);
            var rightMerge = SortAndCount(right);
            var Merging = MergeAndCount(leftMerge.Item2, rightMerge.Item2);

            //recursion step; The wysiwyg c# version of a recursive function call to solve the problem
            return new Tuple<int, List<int>>(leftMerge.Item1 + rightMerge.Item1 + Merging.Item1, Merging.Item2); //of the order O(n Log(n))
        }

        private static Tuple<int, List<int>> MergeAndCount(List<int> lefty, List<int> righty)
        {
            List<int> outvector = new List<int>();
            int inversions = 0;
            while (lefty.Count > 0 && righty.Count > 0)
            {
                if (lefty[0] < righty[0])
                {
                    outvector.Add(lefty[0]);
                    lefty.RemoveAt(0);
                }
                else
                {
                    outvector.Add(righty[0]);
                    righty.RemoveAt(0);
                    // When a right element is taken first, it is out of order with every element
                    // still left in the left half. Equal values take this branch, so ties count as
                    // inversions.
                    inversions += lefty.Count;
                }
            }
            if (lefty.Count > 0)
                outvector.AddRange(lefty);
            if (righty.Count > 0)
                outvector.AddRange(righty);
            return new Tuple<int, List<int>>(inversions, outvector);
        }

        ///<summary> Calculates Kendall's τ_b by comparing all pairs of both rank lists.</summary>
        /// <returns>Kendall's τ_b is given by τ_(b=(n_S-n_D)/√((N-N_1 )(N-N_2 ) )) #eq:Kendall, with n_S the number of concordant and n_D the number of discordant pairs and n the observation length. The number of ranties in both lists are N_(j=1,2)=∑_i t_i (t_i-1)/2, where t_i is the number of ties in each ranklist</returns>
        /**<seealso cref="CalculateKendallTauPValue">For the description of concordant and discordant.</seealso>*/
        public static double CalculateKendallTauB(int[] aVector, int[] bVector)
        {
            // Pairs tied in either list are skipped. The denominator removes tied pairs,
            // √((N0-N1)(N0-N2)) with N0 = n(n-1)/2.
            double n = aVector.Length;
            int n_s = 0; int n_d = 0; //this is the same for all cases and rather simple, however expensive
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < i; j++) //do that only on the upper triangle
                {
                    int aij = Math.Sign(aVector[i] - aVector[j]);
                    if (aij == 0) continue;
                    int bij = Math.Sign(bVector[i] - bVector[j]);
                    if (bij == 0) continue;
                    if (aij == bij)
                        n_s++;
                    else
                        n_d++;
                }
            }
            double N = n_s - n_d;
            if (N == 0)
                return 0;
            double Ntot = n * (n - 1) / 2;
            double nA = KendallN12(aVector);
            double nB = KendallN12(bVector);

            var divisor = (Ntot - nA) * (Ntot - nB);
            // When every pair is tied in one list, the divisor is 0 and tau-b is reported as 0.
            if (divisor == 0) return 0;
            return N / Math.Sqrt(divisor);
        }

        ///<summary> Counts the tied pairs in a rank list.<br/>
        ///See the PhD thesis 'Uncertainty in Ranking' by Timothy Gerald Arnold (2007) <br/>
        ///Kendall's τ_b is given by τ_(b=(n_S-n_D)/√((N-N_1 )(N-N_2 ) )) #eq:Kendall, with n_S the number of concordant and n_D the number of discordant pairs and n the observation length. <br/>
        ///The number of ranties in both lists are N_(j=1,2)=∑_i▒t_i (t_i-1)/2 #eq:tie_count_formula, where t_i is the number of ties in each ranklist
        ///</summary> /// <returns>The number of ties as number of distinct pairs of equal values in a given vector</returns>
        public static double KendallN12(int[] vector)
        {
            // Sums t(t-1)/2 over groups of equal values; for example [1,1,1,2,2] gives 3 + 1 = 4.
            Dictionary<int, int> dictionary = new Dictionary<int, int>();
            for (int i = 0; i < vector.Length; i++)
            {
                if (!dictionary.TryGetValue(vector[i], out var tmp))
                    dictionary.Add(vector[i], 1);
                else
                    dictionary[vector[i]]++;
            }
            double tiedPairs = 0;
            foreach (var item in dictionary)
            {
                if (item.Value > 1)
                    tiedPairs += item.Value * (item.Value - 1) / 2;
            }
            return tiedPairs;
        }

        ///<summary>This is the cumulative distribution function for the standard normal distribution (the error function is used, hence calls System.math
        ///</summary><param name="x">x is Kendall's τ_B</param>
        public static double NormalCDF(double x)
        {
            // constants
            double x0 = 0.254829592;
            double x1 = -0.284496736;
            double x2 = 1.421413741;
            double x3 = -1.453152027;
            double x4 = 1.061405429;
            double x5 = 0.3275911;

            int sign = 1;
            if (x < 0)
                sign = -1;

            // Polynomial approximation of erf applied to |x|/√2, then mirrored by sign, so Φ(0) =
            // 0.5.
            x = Math.Abs(x) / Math.Sqrt(2.0);

            // A&S formula 7.1.26
            double t = 1.0 / (1.0 + x5 * x);
            double y = 1.0 - (((((x4 * t + x3) * t) + x2) * t + x1) * t + x0) * t * Math.Exp(-x * x);
            return 0.5 * (1.0 + sign * y);
        }

        ///<summary>Cosine Dot Product without Mean Centering, left centric with pure intensity measurements which requires all points of the left to never be zero.<br/>
        ///Identical Spectra are identified by having a cosine of 1, while there is a correlation with low matches, and the products are reasonably spread.<br/>
        ///This works for low matches, since spectral libraries likely have high peaks overlapping. The setwise product calculation has to be done only on "non-zero" elements in the left spectrum.<br/>
        ///Making experimental Spectra left makes most sense since these frequently have more peaks than a reasonable library spectrum.
        ///</summary><param name="leftCentric">Skips the positions where the left vector is zero.</param> <returns>a cosine product</returns>
        public static double CalculateDotProduct(IReadOnlyList<double> aVector, IReadOnlyList<double> bVector, bool leftCentric)
        {
            double dotProduct = 0;
            double aMagnitude = 0;
            double bMagnitude = 0;

            for (int i = 0; i < aVector.Count; i++)
            {
                var intensitya = aVector[i];
                // In left-centric mode, positions where a is zero add nothing to any of the three
                // sums, so peaks found only in b do not lower the score.
                if (intensitya == 0 && leftCentric) continue;
                var intensityb = bVector[i];
                dotProduct += intensitya * intensityb;
                aMagnitude += intensitya * intensitya;
                bMagnitude += intensityb * intensityb;
            }

            // If either magnitude is zero the result is NaN. bVector must be at least as long as
            // aVector.
            return dotProduct / (Math.Sqrt(aMagnitude) * Math.Sqrt(bMagnitude));
        }

        public static double CalculateDotProduct(IReadOnlyList<ushort> aVector, IReadOnlyList<ushort> bVector, bool leftCentric)
        {
            List<double> listA = aVector.Select(i => (double)i).ToList();
            List<double> listB = bVector.Select(i => (double)i).ToList();

            return CalculateDotProduct(listA, listB, leftCentric);
        }

        /// <summary>Calculates a <seealso href="https://en.wikipedia.org/wiki/Hypergeometric_distribution">Hypergeometric distribution that represents the odds of at least as many true hits as were hit by the library search</seealso>
        /// <br/>p_Lottery(>x|B= |A∩B|)=∑_x^n▒((n@x)*(N-n@n-x) )/( (N@n))<br/> 
        /// with |A| and |B| determined by summing up the used ranklist length<br/>|A∩B| is the number of hits in a log_2 ranklist comparison<br/>n is the possible hit number (|A|)<br/>N is the draws, or in other words, N@n is all possible rankings<br/>x is the current hit candidate, n-x are all misses 
        /// </summary> <returns>This is a p-Value that represents the odds of getting at least that many hits in the ranklist. Keeping all elements in the order is a reasonable approach considering two separate ranked lists shouldn't have the same order of elements in general. Still a further p-value will be calculated from the overlap. <br/></returns>
        public static double CalculateLotteryPValue(int[] ranksA, int[] ranksB, int total)
        {
            // Population total; A's length is used both as the number of possible hits and as the
            // draws. Hits are the distinct values shared by both arrays.
            return CalculateHypergeometricPValue(total, ranksA.Length, ranksA.Length, ranksA.Intersect(ranksB).Count());
        }

        /// <summary>Calculates a <seealso href="https://en.wikipedia.org/wiki/Hypergeometric_distribution">Hypergeometric distribution that represents the odds of getting at least as many hits as this score in that population</seealso>
        /// <br/>p_Lottery(>x|B= |A∩B|)=∑_x^n▒((n@x)*(N-n@n-x) )/( (N@n))<br/> 
        /// with |A| and |B| are presumably the same in this scenario
        /// <br/>|A∩B| is the number of hits computed<br/>n is the possible hit number (|A|)<br/>N is the draws, or in other words, N@n is all possible rankings<br/>x is the current hit candidate, n-x are all misses 
        /// </summary> <returns>This is a p-Value that represents the odds of getting at least that many hits in the ranklist. Keeping all elements in the order is a reasonable approach considering two separate ranked lists shouldn't have the same order of elements in general. Still a further p-value will be calculated from the overlap. <br/></returns>
        public static double CalculateHypergeometricPValue(int totalSamples, int possibleHits, int draws, int hits)
        {
            double p = 0;
            double numerator;
            // Sums C(K,x) C(N-K,n-x) / C(N,n) for x from hits to min(K,n), which is the upper
            // tail.
            var divisor = CalculateBinomialCoefficient(totalSamples, draws);
            double hypergeometricCDF = 0;
            for (int x = hits; x <= Math.Min(possibleHits, draws); x++)
            {
                var result = CalculateBinomialCoefficient(possibleHits, x);
                numerator = CalculateBinomialCoefficient(totalSamples - possibleHits, draws - x);
                hypergeometricCDF = (result * numerator) / (divisor);
                // A zero term ends the sum early, which covers out-of-range arguments where the
                // coefficients come back as 0.
                if (hypergeometricCDF == 0)
                    break; //of something went wrong, this is important for any case in which invalid values are picked
                p += hypergeometricCDF;
            }

            if (p < 0 || p > 1 || double.IsNaN(p))
                return 1;

            if (p == 0) //i wouldn't want the pValue to be stored as 0 anyway rather than smaller, especially in the case when one cannot determine 0 anyway
                return double.Epsilon;
            else
                return p;
        }
    }
}
