/*
 * Stand-in for Ghostscript.NET's GhostscriptProcessor (the package is not served here). TubeScan
 * only creates one at its start, with no library given, to load the assembly early, and disposes
 * it at once: the processor holds the Ghostscript library image it was given until disposed and
 * runs no Ghostscript command.
 */
using System;

namespace Ghostscript.NET.Processor
{
    public class GhostscriptProcessor : IDisposable
    {
        private byte[] library;

        /// <summary>aLibrary: the Ghostscript native library as bytes, or null for the installed one.</summary>
        public GhostscriptProcessor(byte[] aLibrary)
        {
            library = aLibrary;
        }

        public void Dispose()
        {
            library = null;
        }
    }
}
