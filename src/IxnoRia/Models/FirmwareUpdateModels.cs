/*
 * Holds the data for device firmware updates, in the same shape as the app update types. The
 * manifest adds a required device name and names its download binaryUrl. It has no executable
 * member, and there is no type for a prepared package.
 */
using System;
using System.Runtime.Serialization;

namespace IxnoRia.Models
{
    [DataContract]
    internal sealed class FirmwareUpdateManifest
    {
        /// <summary>
        /// Required like version, binaryUrl and sha256; a manifest without it fails to deserialize.
        /// </summary>
        [DataMember(Name = "device", IsRequired = true)]
        public string Device { get; set; }

        [DataMember(Name = "version", IsRequired = true)]
        public string VersionText { get; set; }

        [DataMember(Name = "binaryUrl", IsRequired = true)]
        public string BinaryUrl { get; set; }

        [DataMember(Name = "sha256", IsRequired = true)]
        public string Sha256 { get; set; }

        [DataMember(Name = "notesEnUrl", EmitDefaultValue = false)]
        public string NotesEnUrl { get; set; }

        [DataMember(Name = "notesRuUrl", EmitDefaultValue = false)]
        public string NotesRuUrl { get; set; }
    }

    // Result of comparing the manifest against the connected hardware.
    internal sealed class FirmwareUpdateCheckResult
    {
        /// <summary>
        /// Succeeded and ErrorMessage report the check itself, apart from whether an update exists.
        /// </summary>
        public bool Succeeded { get; set; }
        public bool UpdateAvailable { get; set; }
        public Version CurrentVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string Notes { get; set; }
        public string ErrorMessage { get; set; }
        public FirmwareUpdateManifest Manifest { get; set; }
    }
}
