using System;
using MSAna.Utils;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;

namespace ProteomeDiscoverer.AnaLibrarySearch
{
    /// <summary>
    /// Adapts the search engine's ILogger calls onto the host node's message log and progress
    /// display; every method forwards to the node passed in, so it must be non-null.
    /// </summary>
    internal class PDLogger : ILogger {

        private AnaLibrarySearch node;

        public PDLogger(AnaLibrarySearch node) {
            this.node = node;
        }
        public void Debug(string msg) {
            node.SendAndLogVerboseMessage(MessageLevel.Debug, msg);
        }

        public void Info(string msg) {
            // Info uses the plain log call, unlike the levelled verbose calls.
            node.SendAndLogMessage(msg);
        }

        public void Warn(string msg) {
            node.SendAndLogVerboseMessage(MessageLevel.Warning, msg);

        }

        public void Error(string msg) {
            node.SendAndLogVerboseMessage(MessageLevel.Error, msg);
        }
        public void Temp(string msg) {
            node.SendAndLogTemporaryMessage(msg);
        }

        public void Progress(string msg, double fraction) {
            // Argument order is swapped: the host takes the fraction first, then the message.
            node.ReportSingleStepProgress(fraction, msg);
        }
    }
}
