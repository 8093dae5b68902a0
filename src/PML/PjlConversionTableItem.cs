namespace WTMw.Json.PMJR
{
    /// <summary>One entry of the table that links an OID to its setting.</summary>
    public class PjlConversionTableItem
    {
        /// <summary>The OID.</summary>
        public string Target { get; set; }

        /// <summary>How the value is converted (e.g. "BinaryDateTime").</summary>
        public string Type { get; set; }

        /// <summary>Where the setting sits in the settings JSON.</summary>
        public string JsonPath { get; set; }
    }
}
