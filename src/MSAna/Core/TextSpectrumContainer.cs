using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MSAna.Core
{
    /// <summary>
    /// <para>
    /// Container for storing <see cref="Spectrum"/> data in text format (.mgf).
    /// <para/>
    /// Class which aligns with <see cref="ISpectrumContainer"/>. When streamed, reads spectrum data from the added files into <see cref="AnnotatedSpectrum"/> format.
    /// </para>
    /// </summary>
    public class TextSpectrumContainer : ISpectrumContainer
    {
        /// <summary>
        /// Maps file index to path. The index becomes the libraryID of every spectrum read from that
        /// file.
        /// </summary>
        private readonly Dictionary<int, string> fileDict = new Dictionary<int, string>();

        /// <summary>
        /// Number of BEGIN IONS blocks read per ParseSpectra call.
        /// </summary>
        private static readonly int BATCH_SIZE = 10000;
        private readonly ILogger log = Logger.GetLogger();

        /// <summary>
        /// Throws FileLoadException wrapping the cause when the extension is not .MGF, the file is
        /// empty or cannot be opened, or fileIndex is already registered.
        /// </summary>
        public List<SpectrumRecord> AddSpectrumFile(int fileIndex, string filePath)
        {
            // check if file is accessible
            // add file to dictionary, throw exception otherwise
            try
            {
                string ext = Path.GetExtension(filePath).ToUpper();
                if (!supportedFormats.Any(ext.Contains))
                {
                    log.Error(string.Format("Spectrum file \"{0}\" is not in any supported format.", Path.GetFileName(filePath)));
                    throw new ArgumentOutOfRangeException();
                }

                if (!CheckFileAccess(filePath))
                {
                    log.Error(string.Format("Cannot access spectrum file \"{0}\"", Path.GetFileName(filePath)));
                    throw new System.IO.FileNotFoundException();
                }
                
                fileDict.Add(fileIndex, filePath);
            }
            catch (Exception ex)
            {
                throw new FileLoadException("Issue while adding spectrum data file ", Path.GetFileName(filePath), ex);
            }

            // no meta index needed, return empty list
            return new List<SpectrumRecord>();
        }

        /// <summary>
        /// Rereads the added files and keeps the spectra whose IDs, as StreamAllSpectra numbers
        /// them, were requested.
        /// </summary>
        public IDictionary<long, Spectrum> FetchSpectraByID(IEnumerable<long> IDs)
        {
            HashSet<long> requested = new HashSet<long>(IDs);
            Dictionary<long, Spectrum> result = new Dictionary<long, Spectrum>();
            using (var allSpectra = new BlockingCollection<Tuple<long, Spectrum>>(BATCH_SIZE))
            {
                Task reader = Task.Run(() =>
                {
                    try
                    {
                        StreamAllSpectra(allSpectra, CancellationToken.None);
                    }
                    finally
                    {
                        allSpectra.CompleteAdding();
                    }
                });
                foreach (var entry in allSpectra.GetConsumingEnumerable())
                {
                    if (requested.Contains(entry.Item1))
                    {
                        result[entry.Item1] = entry.Item2;
                    }
                }
                reader.Wait();
            }
            return result;
        }

        /// <summary>
        /// Adds the requested spectra to the collector, then completes it.
        /// </summary>
        public void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<Tuple<long,Spectrum>> collector)
        {
            try
            {
                foreach (var entry in FetchSpectraByID(IDs))
                {
                    collector.Add(new Tuple<long, Spectrum>(entry.Key, entry.Value));
                }
            }
            finally
            {
                collector.CompleteAdding();
            }
        }

        /// <summary>
        /// Reads files one after another. Stops without error on cancellation or once the collector
        /// is marked complete.
        /// </summary>
        public void StreamAllSpectra(BlockingCollection<Tuple<long, Spectrum>> collector, CancellationToken token)
        {
            long spectrumCounter = 0;
            string currFile = "";
            ISpectrumParser currParser = null;

            foreach (int key in fileDict.Keys)
            {
                currFile = fileDict[key];

                // break loop if collection is closed
                if (collector.IsAddingCompleted)
                {
                    break;
                }

                // if token, cancel operation
                if (token.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    currParser = new ParserMGF(currFile, key, spectrumCounter);

                    while (currParser != null && currParser.ParserIsActive())
                    {
                        // break loop if collection is closed
                        if (collector.IsAddingCompleted || token.IsCancellationRequested)
                        {
                            break;
                        }
                        List<AnnotatedSpectrum> spectra = currParser.ParseSpectra(BATCH_SIZE, out int lastRead);

                        foreach (AnnotatedSpectrum spec in spectra)
                        {
                            // Add waits while a bounded collector is full. Cancellation, or the
                            // collector being completed meanwhile, ends the stream silently.
                            try
                            {
                                collector.Add(new Tuple<long, Spectrum>(spec.spectrumID, spec), token);
                            }
                            catch (Exception e) when (e is OperationCanceledException || collector.IsAddingCompleted)
                            {
                                return;
                            }
                        }

                        // The next file's parser starts from this counter. Adding lastRead + 1 per
                        // batch keeps it above every ID this file used: one batch of 10000 blocks
                        // from 0 uses 0–9999, and the next file starts at 10001.
                        spectrumCounter = spectrumCounter + lastRead + 1;
                    }
                }
                catch (Exception)
                {
                    log.Error(string.Format("Error while parsing spectrum file \"{0}\"", currFile));
                    throw;
                }
                finally
                {
                    // Closes the file even when parsing throws or the loop breaks early.
                    currParser?.Dispose();
                }
            }
        }

        /// <summary>
        /// True only if the file opens and holds at least one character; an empty file counts as
        /// inaccessible.
        /// </summary>
        public bool CheckFileAccess(string file)
        {
            try
            {
                using (StreamReader sr = File.OpenText(file))
                {
                    if (sr.Peek() != -1)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                /* File cannot be Accessed */
                return false;
            }
        }

        static string[] supportedFormats = { ".MGF" };


    }
}
