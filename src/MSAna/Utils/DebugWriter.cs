/*
 * Keeps one process-wide writer that dumps debug spectra under a root directory and an active
 * folder. InitializeDebugWriter must run once before Get, SetDirectory or any instance method, and
 * a second call throws. SwitchFolder chooses the active folder, and MakeSubFolder and
 * WriteMGFSpectra build paths from the root, the active folder and a name. Folder errors are
 * reported through Logger, so Logger must be initialized as well.
 */
using MSAna.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace MSAna.Utils
{
    public class DebugWriter
    {
        private static DebugWriter instance;

        private string rootDir;
        private string activeDir;

        public static void InitializeDebugWriter(string path)
        {
            if (instance == null)
            {
                instance = new DebugWriter(path);
            }
            else
            {
                throw new System.Exception("There is already an active debug writer.");
            }
        }

        private DebugWriter(string path)
        {
            rootDir = path;
            activeDir = path;
            // CreateDirectory does nothing when the folder already exists, so an existing path can
            // be reused.
            Directory.CreateDirectory(rootDir);
            instance = this;
        }

        public static bool IsInitialized()
        {
            if (instance == null)
            {
                return false;
            }
            return true;
        }

        public static DebugWriter Get()
        {
            if (instance == null)
            {
                throw new System.Exception("Debug writer is not initialized yet.");
            }
            return instance;
        }

        public static void SetDirectory(string path)
        {
            if (instance == null)
            {
                throw new System.Exception("Debug writer is not initialized yet.");
            }
            else
            {
                instance.rootDir = path;
                instance.activeDir = path;
                Directory.CreateDirectory(instance.rootDir);
            }
        }

        public void SwitchFolder(string name)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(this.rootDir, name));
                // Only the name is stored. Later paths combine rootDir, activeDir and a file or
                // folder name.
                this.activeDir = name;
            }
            catch (Exception)
            {
                Logger.GetLogger().Error("Error creating dump folder.");
                throw;
            }
        }

        public string MakeSubFolder(string name)
        {
            try
            {
                string path = Path.Combine(this.rootDir, this.activeDir, name);
                Directory.CreateDirectory(path);

                return path;
            }
            catch (Exception)
            {
                Logger.GetLogger().Error("Error creating dump folder.");
                throw;
            }
        }

        public void WriteMGFSpectra(IEnumerable<Spectrum> spectra, string filename)
        {
            // AppendText creates "<filename>.mgf" if it is absent and appends to it otherwise, so
            // repeated calls add spectra to one file. writeSpectrum skips any spectrum that is not
            // an AnnotatedSpectrum.
            using (var writer = File.AppendText(Path.Combine(this.rootDir, this.activeDir, filename) + ".mgf"))
            {
                foreach (var s in spectra)
                {
                    ParserMGF.writeSpectrum(s, writer);
                }
            }
        }
    }
}
