/*
 * Describes what each supported device model can do as a set of public flags, with one static
 * factory property per model. Each property builds a new instance on every read, so a caller can
 * change the returned object without affecting later reads. The M2 and handbrake models each have
 * two variants with the same DeviceKey and ModelName that differ only in their filter and curve
 * flags, so the key alone does not tell the variants apart.
 */
namespace IxnoRia.Models
{
    internal sealed class DeviceCapabilities
    {
        /// <summary>
        /// Values match the SelectedDevice names that AppPreferences.Load accepts.
        /// </summary>
        public string DeviceKey;
        public string ModelName;

        public bool SupportsAbs;
        public bool SupportsBrakeLoad;
        public bool SupportsFirmwareUpdate;
        public bool SupportsBrakeForceDiagnostics;

        public bool SupportsResponseCurve;

        /// <summary>
        /// False for every model except the M2 and Handbrake factories; their Modern variants set
        /// it to false.
        /// </summary>
        public bool UsesNumericFilterStages;
        /// <summary>
        /// Ranges from 0 for AbsLink to 8 for the Handbrake factory; the others use 3.
        /// </summary>
        public int MaximumFilterStage;

        /// <summary>
        /// The only model with every Supports flag set.
        /// </summary>
        public static DeviceCapabilities Chrono
        {
            get
            {
                return new DeviceCapabilities
                {
                    DeviceKey = "CHRONO",
                    ModelName = "CHRONO pedals",
                    SupportsAbs = true,
                    SupportsBrakeLoad = true,
                    SupportsFirmwareUpdate = true,
                    SupportsBrakeForceDiagnostics = true,
                    SupportsResponseCurve = true,
                    UsesNumericFilterStages = false,
                    MaximumFilterStage = 3
                };
            }
        }

        /// <summary>
        /// Supports only ABS and firmware updates, with a filter stage maximum of 0.
        /// </summary>
        public static DeviceCapabilities AbsLink
        {
            get
            {
                return new DeviceCapabilities
                {
                    DeviceKey = "ABSLINK",
                    ModelName = "ABS Link",
                    SupportsAbs = true,
                    SupportsBrakeLoad = false,
                    SupportsFirmwareUpdate = true,
                    SupportsBrakeForceDiagnostics = false,
                    SupportsResponseCurve = false,
                    UsesNumericFilterStages = false,
                    MaximumFilterStage = 0
                };
            }
        }

        /// <summary>
        /// Differs from M2Modern only in UsesNumericFilterStages.
        /// </summary>
        public static DeviceCapabilities M2
        {
            get
            {
                return new DeviceCapabilities
                {
                    DeviceKey = "M2",
                    ModelName = "M2 pedals",
                    SupportsAbs = false,
                    SupportsBrakeLoad = true,
                    SupportsFirmwareUpdate = true,
                    SupportsBrakeForceDiagnostics = false,
                    SupportsResponseCurve = true,
                    UsesNumericFilterStages = true,
                    MaximumFilterStage = 3
                };
            }
        }

        /// <summary>
        /// Same key as M2, so anything looked up by DeviceKey cannot tell the two apart.
        /// </summary>
        public static DeviceCapabilities M2Modern
        {
            get
            {
                return new DeviceCapabilities
                {
                    DeviceKey = "M2",
                    ModelName = "M2 pedals",
                    SupportsAbs = false,
                    SupportsBrakeLoad = true,
                    SupportsFirmwareUpdate = true,
                    SupportsBrakeForceDiagnostics = false,
                    SupportsResponseCurve = true,
                    UsesNumericFilterStages = false,
                    MaximumFilterStage = 3
                };
            }
        }

        /// <summary>
        /// Differs from HandbrakeModern in three flags: no response curve, numeric filter stages,
        /// and a stage maximum of 8 rather than 3.
        /// </summary>
        public static DeviceCapabilities Handbrake
        {
            get
            {
                return new DeviceCapabilities
                {
                    DeviceKey = "HANDBRAKE",
                    ModelName = "Handbrake",
                    SupportsAbs = false,
                    SupportsBrakeLoad = true,
                    SupportsFirmwareUpdate = true,
                    SupportsBrakeForceDiagnostics = false,
                    SupportsResponseCurve = false,
                    UsesNumericFilterStages = true,
                    MaximumFilterStage = 8
                };
            }
        }

        /// <summary>
        /// Matches M2Modern in every flag except key and name.
        /// </summary>
        public static DeviceCapabilities HandbrakeModern
        {
            get
            {
                return new DeviceCapabilities
                {
                    DeviceKey = "HANDBRAKE",
                    ModelName = "Handbrake",
                    SupportsAbs = false,
                    SupportsBrakeLoad = true,
                    SupportsFirmwareUpdate = true,
                    SupportsBrakeForceDiagnostics = false,
                    SupportsResponseCurve = true,
                    UsesNumericFilterStages = false,
                    MaximumFilterStage = 3
                };
            }
        }
    }
}
