/*
 * Reads this build's server settings from a JSON resource embedded in the assembly. The resource
 * is parsed once on first use, and that one document is shared by BaseUrl, Updater and Slim.
 */
using System;
using System.Text.Json;

namespace OblaLor.Setup.Core
{
    /// <summary>How this build reaches a Software Centre environment</summary>
    public static class SoftwareCentre
    {
        /// <summary>The environment this build points at</summary>
        public const string Environment = "live";

        /// <summary>The Software Centre to talk to</summary>
        /// <remarks>Read from the apps.json embedded in this assembly</remarks>
        public static string BaseUrl
        {
            get
            {
                // If the property is absent, GetProperty throws KeyNotFoundException rather than
                // returning null.
                return Settings.RootElement.GetProperty("baseUrl").GetString()!;
            }
        }

        /// <summary>The environments the generator knew, embedded into every build</summary>
        private static JsonDocument Settings => Embedded.Value;

        /// <summary>The updater's file name</summary>
        public static string Updater => Settings.RootElement.GetProperty("sidecar").GetProperty("app").GetString()!;

        /// <summary>The slim installer's name, for telling it apart from the main one</summary>
        public static string Slim => Settings.RootElement.GetProperty("slim").GetString()!;

        /// <summary>
        /// With the default Lazy mode the resource is parsed once even across threads, and a
        /// failure is cached too, so a missing resource throws the same way on every read.
        /// </summary>
        private static readonly Lazy<JsonDocument> Embedded = new(() =>
        {
            using var stream = typeof(SoftwareCentre).Assembly
                .GetManifestResourceStream("OblaLor.Setup.Core.apps.json")
                ?? throw new InvalidOperationException("apps.json isn't embedded");
            // The stream is disposed once parsing finishes, while the parsed document is kept for
            // every later read.
            return JsonDocument.Parse(stream);
        });

    }
}
