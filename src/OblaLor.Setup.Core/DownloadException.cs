/*
 * Carries the file a download was fetching and the kind of problem it hit, alongside the message
 * and an optional inner exception, so a catch can react to the problem kind rather than parse the
 * text.
 */
using System;

namespace OblaLor.Setup.Core
{
    /// <summary>A download that didn't produce a file the installer can use</summary>
    public sealed class DownloadException : Exception
    {
        public DownloadException(Wanted wanted, DownloadProblem problem, string message, Exception? inner = null) : base(message, inner)
        {
            Wanted = wanted;
            Problem = problem;
        }

        /// <summary>What it was fetching</summary>
        public Wanted Wanted { get; }

        /// What went wrong, so the installer can say what to do about it
        public DownloadProblem Problem { get; }
    }
}
