/*
 * 16-bit boot options: 0x8000 plus OCR bit 1 and RPE bit 2, so both together give 0x8003.
 */
using System;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum AdvancedBootOptions : UInt16
    {
        OcrAndRpeDisabled = 0x8000,
        OcrOnly = 0x8001,
        RpeOnly = 0x8002,
        OcrAndRpe = 0x8003
    }
}
