/*
 * Adapts ILogger onto an AnaLibrarySearch engine. Debug, Warn and Error go through the engine's
 * verbose channel with the matching MessageLevel, while Info, Temp and Progress each use their own
 * engine call.
 */
using System;
using System.Diagnostics;
using MSAna.Utils;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.PeptideIdentificationNodes;

namespace MSAna.ProteomeDiscoverer
{
    internal class PDLogger : ILogger
    {
        AnaLibrarySearch engine;
        public PDLogger(AnaLibrarySearch engine)
        {
            this.engine = engine;
        }

        public void Debug(string msg)
        {
            engine.SendAndLogVerboseMessage(MessageLevel.Debug, msg);
        }

        public void Info(string msg)
        {
            engine.SendAndLogMessage(msg, true);
        }

        public void Warn(string msg)
        {
            engine.SendAndLogVerboseMessage(MessageLevel.Warning, msg);
        }

        public void Error(string msg)
        {
            engine.SendAndLogVerboseMessage(MessageLevel.Error, msg);
        }

        public void Temp(string msg)
        {
            engine.SendAndLogTemporaryMessage(msg, false);
        }

        public void Progress(string msg, double fraction)
        {
            // The engine call takes the fraction first and the message second, the reverse of this
            // method's parameter order.
            engine.ReportSingleStepProgress(fraction, msg);
        }
    }
}
