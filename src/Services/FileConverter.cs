/*
 * Converts one downloaded FLAC file to WAV using its sound settings, deletes the source only when
 * the conversion reports success, and logs any error.
 */
using PelreRel.Models;
using System;
using System.IO;

namespace PelreRel.Services
{
    public class FileConverter
    {
        public SoundModel SoundModel;
        public string FilePath;

        public FileConverter(string filePath, SoundModel soundModel)
        {
            FilePath = filePath;
            SoundModel = soundModel;
        }

        /// <summary>
        /// Runs on its own thread, started by DownloadManager after a successful download.
        /// </summary>
        public void StartConvert()
        {
            try
            {
                if (Assistant.ConvertFlacToWav(FilePath, SoundModel))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile("Wave Convert: Error >>> " + ex.Message);
            }
        }
    }
}
