// Does the host's part for the search node: creates it, sets the user's choices, sends it the query
// spectra of an MGF file, ends the input and prints the PSMs it stored.
using System;
using System.IO;
using System.Linq;
using ProteomeDiscoverer.AnaLibrarySearch;
using Thermo.Magellan.MassSpec;
using Thermo.PD.DataAccess;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: NodeHost LIBRARY.msp QUERIES.mgf");
    return 2;
}

// The node keeps its AnaDB cache beside the library's folder, so it gets a copy of the library in
// a working folder of its own.
string work = Path.Combine(Path.GetTempPath(), "nodehost-" + Guid.NewGuid().ToString("N"), "run");
string libraryCopy = Path.Combine(work, "library", Path.GetFileName(args[0]));
Directory.CreateDirectory(Path.GetDirectoryName(libraryCopy));
Directory.CreateDirectory(Path.Combine(work, "scratch"));
File.Copy(args[0], libraryCopy);

var node = new AnaLibrarySearch { NodeScratchDirectory = Path.Combine(work, "scratch") };
node.SpectralLibraries.Values = new[] { new SpectrumLibrary { ID = 1, LibraryName = Path.GetFileNameWithoutExtension(args[0]), FilePath = libraryCopy } };
node.DecoySearch.Value = true;
node.OnNodeInitialized();
node.SendSpectra(MassSpectrumCollection.ReadMgf(args[1]));
Exception failure = null;
try
{
    node.AllSpectraSent();
}
catch (Exception e)
{
    failure = e;
}

foreach (string message in node.MessageLog)
    Console.WriteLine(message);
if (failure != null)
{
    Console.WriteLine("The node failed: " + failure.Message);
    return 1;
}

var psms = node.ProcessingServices.PeptideSpectrumMatchService;
var columns = node.ProcessingServices.EntityDataStorageService.CustomColumns;
foreach (var (kind, table, matches) in new[] { ("target", "TargetPeptideSpectrumMatch", psms.TargetMatches), ("decoy", "DecoyPeptideSpectrumMatch", psms.DecoyMatches) })
{
    Console.WriteLine();
    Console.WriteLine($"{kind} PSMs: spectrum, sequence, rank, AnaScore, " + string.Join(", ", columns[table].Keys));
    foreach (var spectrum in matches.OrderBy(m => m.SpectrumID))
        foreach (var psm in spectrum.Matches.OrderBy(p => p.SearchEngineRank))
            Console.WriteLine($"{spectrum.SpectrumID}\t{psm.Sequence}\t{psm.SearchEngineRank}\t{psm.Scores["AnaScore"]:F2}\t"
                + string.Join("\t", columns[table].Values.Select(c => c[psm.PeptideID])));
}
return 0;
