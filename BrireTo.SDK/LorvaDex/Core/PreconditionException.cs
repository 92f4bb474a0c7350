/*
 * Exception raised by a debug-only precondition check.
 */
using System;
using System.Diagnostics;

namespace BrireTo.SDK.LorvaDex.Core {
    public class PreconditionException : Exception {
        public PreconditionException(string message) : base(message) {
        }

        /// <summary>
        /// Conditional("DEBUG") drops calls, including evaluation of their arguments, from builds
        /// without DEBUG, so the check never throws in those builds.
        /// </summary>
        [Conditional("DEBUG")]
        public static void ThrowIfFalse(bool valid, string msg) {
            if (!valid) {
                throw new PreconditionException(msg);
            }
        }
    }
}
