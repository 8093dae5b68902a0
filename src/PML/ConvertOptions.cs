/*
 * Holds settings for a conversion: table names, a schema, a target of PrintPort or NoConversion,
 * and flags, with IgnorePjlError and ForDeviceWithRtc defaulting to true.
 */
namespace LSManagementTool.PML
{
    public class ConvertOptions
    {
        public string PjlTable { get; set; }

        public string EnumTable { get; set; }

        public ConversionTargetType Target { get; set; }

        public string Schema { get; set; }

        public bool ForcePjl { get; set; }

        public bool ForceNative { get; set; }

        public bool IgnorePjlError { get; set; } = true;

        public bool ForDeviceWithRtc { get; set; } = true;

        public enum ConversionTargetType
        {
            PrintPort,

            NoConversion,
        }
    }
}
