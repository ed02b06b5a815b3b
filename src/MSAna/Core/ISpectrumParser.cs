/*
 * Disposable parser that yields annotated spectra in batches until its input runs out.
 */
using System;
using System.Collections.Generic;

namespace MSAna.Core
{
    internal interface ISpectrumParser : IDisposable
    {
        List<AnnotatedSpectrum> ParseSpectra(int numberToRead, out int numberRead);
        bool ParserIsActive();
    }
}
