// Stand-in for WinFsp's Fsp.Interop.VolumeInfo: the sizes and label a file system reports for its volume.
using System;

namespace Fsp.Interop
{
    public struct VolumeInfo
    {
        public UInt64 TotalSize;
        public UInt64 FreeSize;

        public void SetVolumeLabel(String Value)
        {
            // WinFsp keeps at most 32 characters of the label.
            mVolumeLabel = Value != null && Value.Length > VolumeLabelSize ?
                Value.Substring(0, VolumeLabelSize) : Value;
        }

        String mVolumeLabel;

        const int VolumeLabelSize = 32;
    }
}
