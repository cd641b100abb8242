/*
 * Holds one recording's name, a readable size string built in the constructor, and a localized
 * delete action label.
 */
using CydaNex.Resources;
using System;

namespace CydaNex {
    public class RecordingFile {
        public string FileName { get; set; }
        public string FileSize { get; set; }
        public string Action { get; set; }

        public RecordingFile(string fileName, long fileSize) {
            FileName = fileName;
            long fraction = 0;
            string unit = "B";
            Action = AppResources.Delete;
            if (fileSize / 1024 != 0) {
                // The fraction is thousandths of the next unit, truncated: 1536 bytes gives
                // 512*1000/1024 = 500 and size 1, so "1.500KB".
                fraction = fileSize % 1024 * 1000 / 1024;
                fileSize /= 1024;
                unit = "KB"; 
                if (fileSize / 1024 != 0) {
                    fraction = fileSize % 1024 * 1000 / 1024;
                    fileSize /= 1024;
                    unit = "MB";
                }
            }
            // Sizes under 1024 keep a zero fraction, so 512 gives "512.000B".
            FileSize = fileSize.ToString() + "." + fraction.ToString("000") + unit;
        }
    }
}
