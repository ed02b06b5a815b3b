using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using MSAna.Utils;

namespace MSAna.Core
{
    /// <summary>
    /// Disk-based spectrum database
    /// </summary>
    public class SQLiteSpectrumAccessor
    {
        /// <summary>
        /// One connection is shared by every method; the parallel writes below take it under a lock.
        /// </summary>
        private SQLiteConnection _connection;
        private string _databaseFile;
        private ISpectrumContainer _dataContainer;

        /// <summary>
        /// Maximum number of supported precursor charges.
        /// </summary>
        private short MAX_CHARGE = 20;

        /// <summary>
        /// Each charge state has its own dictionary that maps a precursor m/z to a list of IDs.
        /// </summary>
        private Dictionary<short, Dictionary<double, List<Tuple<long, int>>>> searchSpaceMap 
            = new Dictionary<short, Dictionary<double, List<Tuple<long, int>>>>();

        /// <summary>
        /// The sorted list of precursor m/z in searchSpaceMap, each charge state has a sorted list.
        /// </summary>
        private Dictionary<short, SortedSet<double>> mzSpace = new Dictionary<short, SortedSet<double>>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dataContainer">The actual data container. Only used to fetch the raw spectra.</param>
        /// <param name="databaseFile">The sqlite database file path.</param>
        public SQLiteSpectrumAccessor(ISpectrumContainer dataContainer, string databaseFile)
        {
            InitializeDatabase(databaseFile);
            _dataContainer = dataContainer;
            // Charges 1 to MAX_CHARGE each get an empty map and m/z set. A record or query with a
            // charge outside that range is left out of the search space and has no candidates.
            for (short i = 1; i < MAX_CHARGE + 1; i++)
            {
                searchSpaceMap.Add(i, new Dictionary<double, List<Tuple<long, int>>>());
                mzSpace.Add(i, new SortedSet<double>());
            }
        }

        /// <summary>
        /// Initialize the database and creates the spectra and header table.
        /// </summary>
        /// <param name="databaseFile">Database file path. If database is empty (= empty string), an in-memory database is used.
        /// Otherwise a timestamped sqlite file is created from this path, which is deleted on closing.</param>
        private void InitializeDatabase(string databaseFile)
        {
            try
            {
                // An in-memory database lives only as long as this connection, so closing it
                // discards all cached spectra.
                if (String.IsNullOrEmpty(databaseFile))
                {
                    var sqlite_builder = new SQLiteConnectionStringBuilder { DataSource = ":memory:" };
                    _connection = new SQLiteConnection(sqlite_builder.ToString());
                }

                else if (Directory.Exists(Path.GetDirectoryName(databaseFile)))
                {
                    // The timestamp suffix keeps repeated runs on the same base path from
                    // colliding, down to tenths of a second.
                    _databaseFile = databaseFile + "_" + DateTime.Now.ToString("yyyyMMddHHmmssf") + ".sqlite";
                    SQLiteConnection.CreateFile(_databaseFile);
                    _connection = new SQLiteConnection("Data Source=" + _databaseFile + ";");
                }

                else throw new Exception(String.Format("{0} is not a valid database file path. ", databaseFile));

                // The tables are created unconditionally, which works because the database is
                // always new at this point.
                _connection.Open();
                using (var headercmd = new SQLiteCommand("create table header (id INT NOT NULL PRIMARY KEY, precursor DOUBLE, charge INT2, sequence VARCHAR(50), processed BOOLEAN)", _connection))
                    headercmd.ExecuteNonQuery();
                using (var datacmd = new SQLiteCommand("create table data (id INT NOT NULL PRIMARY KEY, spectrum TEXT)", _connection))
                    datacmd.ExecuteNonQuery();
            }

            catch(Exception e)
            {
                // Every setup failure, including an invalid path, surfaces as an IOException that
                // wraps the cause.
                throw new IOException("Failed to initialize spectrum database.", e);
            }
        }

        /// <summary>
        /// Write spectrum records to database.
        /// </summary>
        public HashSet<long> WriteSpectrumRecords(IEnumerable<SpectrumRecord> records, bool openSearch, bool onlyAllowed)
        {
            HashSet<long> spectrumIDs = new HashSet<long>();
            string cmdHeaderText = "INSERT INTO header (id, precursor, charge, sequence, processed) VALUES (@id, @precursor, @charge, @sequence, @processed);";
            using (var cmd = new SQLiteCommand(_connection))
            using (var transaction = _connection.BeginTransaction())
            {
                foreach (var rc in records)
                {
                    // The same command object is reused for each record, so its parameters are
                    // cleared before this record's values are added.
                    cmd.CommandText = cmdHeaderText;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@id", rc.Id);
                    cmd.Parameters.AddWithValue("@precursor", rc.Mass);
                    cmd.Parameters.AddWithValue("@charge", rc.Charge);
                    cmd.Parameters.AddWithValue("@sequence", rc.Sequence);
                    cmd.Parameters.AddWithValue("@processed", false);
                    cmd.ExecuteNonQuery();
                    spectrumIDs.Add(rc.Id);
                }

                // Header rows become visible only on commit. An exception before this rolls back
                // the whole batch when the transaction is disposed.
                transaction.Commit();
            }
            
            // filling search space
            foreach(var item in records)
            {
                // Unmodified entries use 0 as the modification marker.
                InsertRecordIntoSpace(item.Charge, item.Mass, 0, item.Id);
            }

            if (openSearch)
            {
                var modifications = AvailableModifications.GetAllModifications(onlyAllowed);
                foreach (var mass in modifications.Keys)
                {
                    foreach (var mod in modifications[mass])
                    {
                        foreach (var item in records)
                        {
                            // A mass shift on a precursor of charge z moves its m/z by shift / z.
                            // For example, +16 on a 2+ precursor at 500.0 becomes 508.0.
                            InsertRecordIntoSpace(item.Charge, item.Mass + mass / item.Charge, mod.Unimod, item.Id);
                        }
                    }
                }
            }

            for (short i = 1; i < MAX_CHARGE + 1; i++)
            {
                // The sorted m/z sets are rebuilt from the map keys after every write, so
                // GetSearchSpace sees entries from all earlier calls as well.
                mzSpace[i] = new SortedSet<double>(searchSpaceMap[i].Keys);
            }
            return spectrumIDs;
        }

        /// <summary>
        /// Keys are exact doubles. Only identical m/z values share a bucket, and a repeated id is
        /// appended again rather than deduplicated.
        /// </summary>
        private void InsertRecordIntoSpace(short charge, double mz, int unimod, long id)
        {
            if (!searchSpaceMap.TryGetValue(charge, out var ssMap))
                return;
            List<Tuple<long, int>> item;
            if (!ssMap.TryGetValue(mz, out item)) // precursor not found
            {
                ssMap.Add(mz, new List<Tuple<long, int>>());
                item = ssMap[mz];
            }
            item.Add(new Tuple<long, int>(id, unimod));
        }

        public void WriteSpectrumData(IEnumerable<Tuple<long, AnnotatedSpectrum>> data)
        {
            string cmdText = "INSERT INTO data (id, spectrum) VALUES (@id, @spectrum);";
            string cmd2Text = "UPDATE header SET processed = @processed Where id = @id";
            using (var transaction = _connection.BeginTransaction())
            {
                // Entries are serialized concurrently, but the insert and the update run under a
                // lock, one entry at a time, because the shared connection is not thread-safe.
                Parallel.ForEach(data, entry =>
                {
                    string spectrum = SerializeSpectrum(entry.Item2);
                    lock (_connection)
                    {
                        using (var cmd = new SQLiteCommand(_connection))
                        {
                            cmd.CommandText = cmdText;
                            cmd.Parameters.AddWithValue("@id", entry.Item1);
                            cmd.Parameters.AddWithValue("@spectrum", spectrum);
                            cmd.ExecuteNonQuery();
                        }

                        using (var cmd = new SQLiteCommand(_connection))
                        {
                            cmd.CommandText = cmd2Text;
                            cmd.Parameters.AddWithValue("@id", entry.Item1);
                            cmd.Parameters.AddWithValue("@processed", true);
                            cmd.ExecuteNonQuery();
                        }
                    }
                });

                // Data rows and processed flags commit together, so either every entry is marked
                // processed or none is.
                transaction.Commit();
            }
        }

        public void CreateIndex()
        {
            using (var indexCmd = new SQLiteCommand("CREATE INDEX Idx1 ON header (id);", _connection))
                indexCmd.ExecuteNonQuery();
            using (var indexCmd = new SQLiteCommand("CREATE INDEX Idx2 ON data (id);", _connection))
                indexCmd.ExecuteNonQuery();
        }

        public IEnumerable<Tuple<long, Spectrum>> GetSpectrumData(IEnumerable<long> IDs)
        {
            // The array is sized by the requested ids. Ids missing from the table, or repeated,
            // leave null slots at its end, so only the filled slots are deserialized.
            Tuple<long, string>[] rawResults = new Tuple<long, string>[IDs.Count()];
            ConcurrentBag<Tuple<long, Spectrum>> fetchedSpectra = new ConcurrentBag<Tuple<long, Spectrum>>();
            // The ids are joined straight into the IN clause. An empty sequence produces "in ()".
            string idstring = String.Join(",", IDs);

            using (var command = new SQLiteCommand(String.Format("SELECT id,spectrum FROM data WHERE id in ({0});", idstring), _connection))
            using (var reader = command.ExecuteReader())
            {
                int count = 0;
                while (reader.Read())
                {
                    // Ids are read as 32-bit integers even though they are exposed as long.
                    int id = reader.GetInt32(0);

                    rawResults[count] = new Tuple<long, string>(id, reader.GetString(1));
                    ++count;
                }

                Parallel.ForEach(rawResults.Take(count), entry =>
                {
                    long id = entry.Item1;
                    var spectrum = DeserializeSpectrum(entry.Item2);
                    fetchedSpectra.Add(new Tuple<long, Spectrum>(id, spectrum));
                });
            }

            // The result comes from a ConcurrentBag, so its order does not follow IDs.
            return fetchedSpectra;
        }

        public string SerializeSpectrum(AnnotatedSpectrum spectrum)
        {
            return spectrum.ToJson();
        }

        public AnnotatedSpectrum DeserializeSpectrum(string json)
        {
            return new AnnotatedSpectrum(json);
        }

        public HashSet<long> GetSpectraIDs()
        {
            var result = new HashSet<long>();
            using (var command = new SQLiteCommand("SELECT id FROM header;", _connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    result.Add(id);
                }

            return result;
        }

        /// <summary>
        /// Get all the precursor masses present in the database.
        /// </summary>
        /// <returns> SorteSet of precursor masses.</returns>
        public SortedSet<double> GetSpectraMZ()
        {
            var result = new SortedSet<double>();
            using (var command = new SQLiteCommand("SELECT precursor FROM header;", _connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    double mz = reader.GetDouble(0);
                    result.Add(mz);
                }

            return result;
        }

        /// <summary>
        /// Get a mapping of spectrum ids to its precursor mass.
        /// </summary>
        public Dictionary<long, double> GetMZMappingBasedOnID()
        {
            Dictionary<long, double> result = new Dictionary<long, double>();
            using (var command = new SQLiteCommand("SELECT id,precursor FROM header;", _connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    double mz = reader.GetDouble(1);
                    // Add throws if the same id appears twice.
                    result.Add(id, mz);
                }

            return result;
        }

        /// <summary>
        /// Get a mapping of spectrum ids to its precursor charge.
        /// </summary>
        public Dictionary<long, short> GetChargeMappingBasedOnID()
        {
            Dictionary<long, short> result = new Dictionary<long, short>();
            using (var command = new SQLiteCommand("SELECT id,charge FROM header;", _connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    short charge = reader.GetInt16(1);
                    result.Add(id, charge);
                }

            return result;
        }

        /// <summary>
        /// Gets all precursors masses and charge states in the database mapped to their spectrum id.
        /// </summary>
        /// <returns>Dictionary of spectrum ID in database to a tuple of precursor mass and precursor charge state.</returns>
        public Dictionary<long, Tuple<double, short>> GetPrecursorMappingBasedOnID()
        {
            Dictionary<long, Tuple<double, short>> result = new Dictionary<long, Tuple<double, short>>();
            using (var command = new SQLiteCommand("SELECT id,precursor,charge FROM header;", _connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    double mz = reader.GetDouble(1);
                    short charge = reader.GetInt16(2);
                    result.Add(id, new Tuple<double, short>(mz, charge));
                }

            return result;
        }

        /// <summary>
        /// Acquire the input precursors. The query result will have the same hash as queries, mapping the query to a list of spectrum ids.
        /// </summary>
        /// <param name="queries">The precursor masses to check</param>
        /// <returns>Dictionary mapping between query Spectrum ID and List of Spectrum Ids (with modification) that are close to the query.</returns>
        public Dictionary<long, List<Tuple<long, int>>> GetSearchSpace(IDictionary<long, Tuple<double, short>> queries, Tolerance precursorTol)
        {
            var queryResult = new Dictionary<long,  List<Tuple<long, int>>>();
            var sync = new object();
            Parallel.ForEach(queries, query =>
            {
                List<Tuple<long, int>> result = new List<Tuple<long, int>>();
                // The charge chooses the map, so only candidates of the same charge are ever
                // returned.
                var ssMap = searchSpaceMap.GetValueOrDefault(query.Value.Item2);
                var mzspace = mzSpace.GetValueOrDefault(query.Value.Item2, new SortedSet<double>());
                double lb = ChemicalUtils.CalculateLowerBound(query.Value.Item1, precursorTol);
                double ub = ChemicalUtils.CalculateUpperBound(query.Value.Item1, precursorTol);
                // GetViewBetween includes both bounds and throws if lb is greater than ub.
                foreach (var mz in mzspace.GetViewBetween(lb, ub))
                {
                    // Each candidate is an (id, modification marker) pair, so one id can appear
                    // several times with different shifts.
                    foreach (var id in ssMap[mz])
                    {
                        result.Add(id);
                    }
                }

                lock (sync)
                {
                    queryResult.Add(query.Key, result);
                }
            });
            return queryResult;
        }

        /// <summary>
        /// Closes the internal connection and, if created, deletes the sqlite database file.
        /// </summary>
        public void CloseConnection()
        {
            // The file is deleted only after the connection is closed.
            _connection.Close();
            if (!String.IsNullOrEmpty(_databaseFile))
            {
                try
                {
                    File.Delete(_databaseFile);
                }
                catch (Exception e)
                {
                    throw new IOException("Could not delete spectrum database file.", e);
                }
            }
        }

        /// <summary>
        /// Given a set of spectrumIDs. Check in the database which ones are already processed and which ones are not.
        /// </summary>
        public Tuple<HashSet<long>, HashSet<long>> CheckCachedSpectra(IEnumerable<long> IDs)
        {
            HashSet<long> processed = new HashSet<long>();
            HashSet<long> unprocessed = new HashSet<long>();
            string idstring = String.Join(",", IDs);

            using (var command = new SQLiteCommand(String.Format("SELECT id,processed FROM header WHERE id in ({0});", idstring), _connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);

                    // Rows written by WriteSpectrumRecords start as unprocessed. WriteSpectrumData
                    // flips the flag.
                    if (reader.GetBoolean(1))
                    {
                        processed.Add(id);
                    }
                    else
                    {
                        unprocessed.Add(id);
                    }
                }
            }

            return new Tuple<HashSet<long>, HashSet<long>>(processed, unprocessed);
        }

        /// <summary>
        /// Given a set of spectra IDs, processes all unprocessed spectra and fetches all spectra from the database.
        /// </summary>
        public IDictionary<long, Spectrum> FetchProcessedSpectraByID(IEnumerable<long> IDs, Tolerance FragmentMassTolerance, int PickingDepthMax, int PickingDepthMin, double WindowSize, bool RemovePrecursorIons)
        {
            Dictionary<long, Spectrum> resultSpectra = new Dictionary<long, Spectrum>();
            var cacheState = CheckCachedSpectra(IDs);

            // Fetch all ready spectra
            if (cacheState.Item1.Any())
            {
                foreach (var item in GetSpectrumData(cacheState.Item1))
                {
                    resultSpectra.Add(item.Item1, item.Item2);
                }
            }

            // Process and write unprocessed spectra.
            if (cacheState.Item2.Any())
            {
                // The result is a ConcurrentBag. It is enumerated twice, and both passes see the
                // same completed contents.
                var processedSpectra = StreamAndProcessSpectraByID(cacheState.Item2, FragmentMassTolerance, PickingDepthMax, PickingDepthMin, WindowSize, RemovePrecursorIons);
                WriteSpectrumData(processedSpectra);
                foreach (var item in processedSpectra)
                {
                    resultSpectra.Add(item.Item1, item.Item2);
                }
            }
            return resultSpectra;
        }

        /// <summary>
        /// Fetch the raw spectra by IDs from the actual data container. Necessary for distributed processing.
        /// </summary>
        public IDictionary<long, Spectrum> FetchSpectraByID(IEnumerable<long> IDs)
        {
            return _dataContainer.FetchSpectraByID(IDs);
        }

        /// <summary>
        /// Processed spectra by adding it to a blocking collection in background and starting tasks for it to be processed by the preprocessSpectrum function.
        /// </summary>
        public IEnumerable<Tuple<long, AnnotatedSpectrum>> StreamAndProcessSpectraByID(IEnumerable<long> IDs, Tolerance FragmentMassTolerance, int PickingDepthMax, int PickingDepthMin, double WindowSize, bool RemovePrecursorIons)
        {
            BlockingCollection<Tuple<long, Spectrum>> collector = new BlockingCollection<Tuple<long, Spectrum>>();
            ConcurrentBag<Tuple<long, AnnotatedSpectrum>> result = new ConcurrentBag<Tuple<long, AnnotatedSpectrum>>();
            CancellationTokenSource alltaskToken = new CancellationTokenSource();
            List<Task> collectorTasks = new List<Task>();
            List<Task> readerTasks = new List<Task>();
            List<Task> processTasks = new List<Task>();
            try
            {
                // The producer fills collector. The consuming loop below ends only once the
                // producer has called CompleteAdding.
                collectorTasks.Add(Task.Factory.StartNew(() =>
                {
                    _dataContainer.StreamSpectraByID(IDs, collector);

                }, alltaskToken.Token));

                readerTasks.Add(Task.Factory.StartNew(() =>
                {
                    foreach (var entry in collector.GetConsumingEnumerable(alltaskToken.Token))
                    {
                        // processTasks is a plain List that is appended from the reader task. It
                        // is waited on only after the reader has finished, so by then it is
                        // complete.
                        processTasks.Add(Task.Factory.StartNew(() =>
                        {
                            var id = entry.Item1;
                            var spectrum = entry.Item2;
                            spectrum = SpectrumProcessingTools.preprocessSpectrum(spectrum, FragmentMassTolerance, PickingDepthMax, PickingDepthMin, WindowSize, RemovePrecursorIons);
                            result.Add(new Tuple<long, AnnotatedSpectrum>(id, (AnnotatedSpectrum)spectrum));

                        }, alltaskToken.Token));
                    }

                }, alltaskToken.Token));

                // The order matters. The producer finishes first, then the reader, and only after
                // that is processTasks read.
                Task.WaitAll(collectorTasks.ToArray());
                Task.WaitAll(readerTasks.ToArray());
                Task.WaitAll(processTasks.ToArray());
            }

            catch (Exception e)
            {
                // Cancelling also ends the reader's consuming loop when the producer failed before
                // completing the collector. The tasks' own faults are ignored, so the wrapping
                // exception below is thrown.
                alltaskToken.Cancel();
                try { Task.WaitAll(collectorTasks.ToArray()); } catch (AggregateException) { }
                try { Task.WaitAll(readerTasks.ToArray()); } catch (AggregateException) { }
                try { Task.WaitAll(processTasks.ToArray()); } catch (AggregateException) { }
                throw new Exception("Encountered an error while creating decoy spectra.", e);
            }
            finally
            {
                // Every task has completed here, so disposing them does not throw.
                foreach (var c in collectorTasks) c.Dispose();
                foreach (var r in readerTasks) r.Dispose();
                foreach (var p in processTasks) p.Dispose();

                collector.Dispose();
                alltaskToken.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Passes request into the external data container to load file data into the blocking collection.
        /// </summary>
        public void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<Tuple<long, Spectrum>> collector)
        {
            _dataContainer.StreamSpectraByID(IDs, collector);
        }
    }
}
