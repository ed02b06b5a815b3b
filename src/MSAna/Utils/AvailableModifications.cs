/*
 * Holds one process-wide registry of modifications, built from two sequences: every known
 * modification and the subset allowed for searching. Each set is indexed three ways: lists by
 * Unimod ID, lists by delta monoisotopic mass, and a sorted set of the distinct delta masses.
 * InitializeModifications must run exactly once before any lookup, because every getter throws
 * while no instance exists and a second initialization also throws. GetModificationsByDeltaMass
 * turns a precursor m/z window into a mass-shift range and uses the sorted set to find keys into
 * the mass index.
 */
using System;
using System.Collections.Generic;

namespace MSAna.Utils
{
    public class AvailableModifications
    {
        /// <summary>
        /// Null until InitializeModifications runs. Nothing shown resets it, so the registry can be
        /// built only once per process.
        /// </summary>
        private static AvailableModifications instance;

        /// <summary>
        /// One ID can map to several entries, for example the same chemistry at different
        /// positions; DecodeModifications picks among them by position.
        /// </summary>
        private readonly SortedDictionary<int, List<Modification>> AllModsByUnimod;
        private readonly SortedDictionary<int, List<Modification>> AllowedModsByUnimod;
        /// <summary>
        /// Keyed by exact double delta mass, so only entries with bit-identical masses share a
        /// list.
        /// </summary>
        private readonly SortedDictionary<double, List<Modification>> AllModsByMass;
        private readonly SortedDictionary<double, List<Modification>> AllowedModsByMass;
        /// <summary>
        /// Holds the distinct delta masses in sorted order so that GetViewBetween can pull out a
        /// range. Every value is also a key in AllModsByMass, because the constructor fills both in
        /// the same loop.
        /// </summary>
        private readonly SortedSet<double> AllDeltas;
        private readonly SortedSet<double> AllowedDeltas;

        public static void InitializeModifications(IEnumerable<Modification> allmods, IEnumerable<Modification> allowmods)
        {
            if (instance == null)
            {
                instance = new AvailableModifications(allmods, allowmods);
            }
            else
            {
                throw new Exception("List of available modifications has already been initialized.");
            }
        }

        public static bool IsInitialized()
        {
            if (instance == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so a caller that edits it changes the
        /// registry for everyone.
        /// </summary>
        public static SortedDictionary<double, List<Modification>> GetAllModifications(bool onlyAllowed)
        {
            if (instance == null)
            {
                throw new Exception("List of available modifications has not been initialized.");
            }

            if (onlyAllowed)
            {
                return instance.AllowedModsByMass;
            }
            else
            {
                return instance.AllModsByMass;
            }
        }

        /// <summary>
        /// With onlyAllowed set, an ID that is known overall but absent from the allowed set still
        /// throws.
        /// </summary>
        public static List<Modification> GetModificationsByUnimod(int unimod, bool onlyAllowed)
        {
            if (instance == null)
            {
                throw new Exception("List of available modifications has not been initialized.");
            }

            List<Modification> modifications;
            if (onlyAllowed)
            {
                if (instance.AllowedModsByUnimod.TryGetValue(unimod, out modifications))
                {
                    return modifications;
                }
            }
            else
            {
                if (instance.AllModsByUnimod.TryGetValue(unimod, out modifications))
                {
                    return modifications;
                }
            }

            throw new Exception(string.Format("Unimod ID {0} is unkown.", unimod));
        }

        /// <summary>
        /// Returns an empty list, not an exception, when no delta falls in the window.
        /// </summary>
        public static List<Modification> GetModificationsByDeltaMass(double queryMZ, double libraryMZ, short charge, Tolerance tolerance, bool onlyAllowed)
        {
            if (instance == null)
            {
                throw new Exception("List of available modifications has not been initialized.");
            }

            List<Modification> results = new List<Modification>();

            // Shifts the query's tolerance bounds by the library m/z and scales by charge to get a
            // neutral mass difference. If the bounds came out as 500.49 and 500.51, with libraryMZ
            // 500.0 and charge 2, the range is 0.98 to 1.02, and only deltas inside it match. With
            // charge 0, both ends are 0.
            double minDeltaMass = (ChemicalUtils.CalculateLowerBound(queryMZ, tolerance) - libraryMZ) * charge;
            double maxDeltaMass = (ChemicalUtils.CalculateUpperBound(queryMZ, tolerance) - libraryMZ) * charge;
            
            SortedSet<double> allDeltas = onlyAllowed ? instance.AllowedDeltas : instance.AllDeltas;
            SortedDictionary<double, List<Modification>> allMods = onlyAllowed ? instance.AllowedModsByMass : instance.AllModsByMass;
            // GetViewBetween includes both ends and throws ArgumentException if the lower bound
            // exceeds the upper, as a negative charge would cause.
            foreach (double delta in allDeltas.GetViewBetween(minDeltaMass, maxDeltaMass))
            {
                // This lookup cannot miss, since each delta in the set is a key in the matching
                // by-mass dictionary.
                foreach(Modification mod in allMods[delta])
                {
                    results.Add(mod);
                }
            }

            return results;
        }

        /// <summary>
        /// Duplicates in either input are kept twice in the lists but only once in the delta sets.
        /// allowmods is not checked against allmods.
        /// </summary>
        private AvailableModifications(IEnumerable<Modification> allmods, IEnumerable<Modification> allowmods)
        {
            AllModsByUnimod = new SortedDictionary<int, List<Modification>>();
            AllModsByMass = new SortedDictionary<double, List<Modification>>();
            AllDeltas = new SortedSet<double>();
            foreach (Modification mod in allmods)
            {
                AllDeltas.Add(mod.DeltaMonoMass);
                
                List<Modification> modifications;
                if (AllModsByUnimod.TryGetValue(mod.Unimod, out modifications))
                {
                    modifications.Add(mod);
                    AllModsByUnimod[mod.Unimod] = modifications;
                }
                else
                {
                    modifications = new List<Modification>();
                    modifications.Add(mod);
                    AllModsByUnimod.Add(mod.Unimod, modifications);
                }
                
                if (AllModsByMass.TryGetValue(mod.DeltaMonoMass, out modifications))
                {
                    modifications.Add(mod);
                    AllModsByMass[mod.DeltaMonoMass] = modifications;
                }
                else
                {
                    modifications = new List<Modification>();
                    modifications.Add(mod);
                    AllModsByMass.Add(mod.DeltaMonoMass, modifications);
                }
            }

            AllowedModsByUnimod = new SortedDictionary<int, List<Modification>>();
            AllowedModsByMass = new SortedDictionary<double, List<Modification>>();
            AllowedDeltas = new SortedSet<double>();
            foreach (Modification mod in allowmods)
            {
                AllowedDeltas.Add(mod.DeltaMonoMass);

                List<Modification> modifications;
                if (AllowedModsByUnimod.TryGetValue(mod.Unimod, out modifications))
                {
                    modifications.Add(mod);
                    AllowedModsByUnimod[mod.Unimod] = modifications;
                }
                else
                {
                    modifications = new List<Modification>();
                    modifications.Add(mod);
                    AllowedModsByUnimod.Add(mod.Unimod, modifications);
                }

                if (AllowedModsByMass.TryGetValue(mod.DeltaMonoMass, out modifications))
                {
                    modifications.Add(mod);
                    AllowedModsByMass[mod.DeltaMonoMass] = modifications;
                }
                else
                {
                    modifications = new List<Modification>();
                    modifications.Add(mod);
                    AllowedModsByMass.Add(mod.DeltaMonoMass, modifications);
                }
            }

            // Construction itself registers the instance.
            instance = this;
        }
    }
}
