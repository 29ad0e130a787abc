/*
 * Holds the data for the app's own update. AppUpdateManifest maps to lower-case member names
 * through DataContract attributes. AppUpdateCheckResult carries the outcome of a check with parsed
 * System.Version values, and PreparedAppUpdate describes a staged package and the executable to
 * launch.
 */
using System;
using System.Runtime.Serialization;

namespace IxnoRia.Models
{
    [DataContract]
    internal sealed class AppUpdateManifest
    {
        /// <summary>
        /// IsRequired makes deserialization fail when version, packageUrl or sha256 is absent.
        /// </summary>
        [DataMember(Name = "version", IsRequired = true)]
        public string VersionText { get; set; }

        [DataMember(Name = "packageUrl", IsRequired = true)]
        public string PackageUrl { get; set; }

        [DataMember(Name = "sha256", IsRequired = true)]
        public string Sha256 { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a null optional member is left out when serialized.
        /// </summary>
        [DataMember(Name = "notesEnUrl", EmitDefaultValue = false)]
        public string NotesEnUrl { get; set; }

        [DataMember(Name = "notesRuUrl", EmitDefaultValue = false)]
        public string NotesRuUrl { get; set; }

        [DataMember(Name = "executable", EmitDefaultValue = false)]
        public string Executable { get; set; }
    }

    // Result of comparing the manifest against the running build.
    internal sealed class AppUpdateCheckResult
    {
        public bool Succeeded { get; set; }
        public bool UpdateAvailable { get; set; }
        public Version CurrentVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string Notes { get; set; }
        public string ErrorMessage { get; set; }
        public AppUpdateManifest Manifest { get; set; }
    }

    internal sealed class PreparedAppUpdate
    {
        public string StagingDirectory { get; set; }
        public string LaunchExecutable { get; set; }
        public Version Version { get; set; }
    }
}
