/*
 * Defines two callback contracts: a device view that is told the outcome of a file download and
 * holds the device's address and reading state, and a host that shows the download dialog and
 * progress.
 */
using System;
using System.Collections.Generic;

namespace BaseStationNet
{
    public interface iDeviceView
    {
        void AnnounceNoFilesOnDevice();
        void DownloadComplete(string tempFileName, string DownloadingFileName, string SaveFileName, bool OpenAfterDownload);
        void DownloadFailed();

        DateTime LastReadingTime { get; set; }
        ulong Address { get; set; }
        bool TransmitsInThousandths { get; set; }
        uint OriginalSenderAddress { get; set; }
    }

    public interface iTelemetryCallbackInterface
    {
        void ShowFileDownloadDialog(bool show, IEnumerable<string> files, iDeviceView device);
        void SetFileDownloadProgress(double progress, string message = "");
    }
}
