/*
 * Event data pairing a file name with an integer progress value.
 */
using System;

namespace WebScrapper
{
    public class ProgressChangedEventArgs : EventArgs
    {
        public string FileName;
        public int Progress;

        public ProgressChangedEventArgs(string fileName, int progress)
        {
            FileName = fileName;
            Progress = progress;
        }
    }
}
