using System;
using System.Collections.Generic;

namespace ElneTix.Core
{
    /// <summary>
    /// Data record describing the hardware-control runtime on this machine; the lowercase property
    /// names are kept as they stand, since with System.Text.Json's default naming they are the
    /// exact serialized keys.
    /// </summary>
    public sealed class MsiNbFoundationCapabilities
    {
        public bool defaultEnabled { get; set; }
        public bool installed { get; set; }
        public String runtimePath { get; set; }
        public String origin { get; set; }
        public String manufacturer { get; set; }
        public String model { get; set; }
        public String baseBoardProduct { get; set; }
        public String message { get; set; }
        public List<String> officialReferences { get; set; }
        /// <summary>
        /// One entry per inspected file; exists can be false while path is still set.
        /// </summary>
        public List<MsiNbFoundationFileState> files { get; set; }
        public MsiFanMapState fan { get; set; }
        public MsiWhisperModeListState whisper { get; set; }
        public MsiNbFoundationDataCommandState dataCommands { get; set; }
        public MsiDcVarDataState msiDcVarData { get; set; }
        public MsiGInfRuntimeState gInf { get; set; }
        public MsiGInfRuntimeState gInf2 { get; set; }
    }

    public sealed class MsiNbFoundationFileState
    {
        public String name { get; set; }
        public String path { get; set; }
        public Boolean exists { get; set; }
        /// <summary>
        /// File length in bytes, held as Int64 so files over 2 GB do not overflow.
        /// </summary>
        public Int64 size { get; set; }
        public String version { get; set; }
    }
}
