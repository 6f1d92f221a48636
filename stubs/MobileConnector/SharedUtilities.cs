// Stand-in for the maker's SharedUtilities library, which cannot be had here: the progress file
// writer, the file copier and the folder zipper that the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace SharedUtilities
{
    /// <summary>Writes the current state as one JSON object to &lt;outputDirectoryPath&gt;/&lt;name&gt;.json.</summary>
    public class ProgressTracker
    {
        readonly string _outputPath;

        public string Operation { get; set; }
        public string SubOperation { get; set; }

        public ProgressTracker(string name, string outputDirectoryPath)
        {
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(outputDirectoryPath))
                _outputPath = Path.Combine(outputDirectoryPath, $"{name}.json");
        }

        public void UpdateProgress() => UpdateProgress(new JObject());

        public void UpdateProgress(Dictionary<string, object> details) => UpdateProgress(JObject.FromObject(details ?? new Dictionary<string, object>()));

        public void UpdateProgress(string key, object value) => UpdateProgress(new Dictionary<string, object> { { key, value } });

        public void UpdateProgress(JObject details)
        {
            if (_outputPath == null)
                return;

            JObject state = new JObject
            {
                { "Time", DateTime.Now.ToString("o") },
                { "Operation", Operation },
                { "SubOperation", SubOperation },
            };

            if (details != null)
                state.Merge(details);

            File.WriteAllText(_outputPath, state.ToString());
        }
    }

    public class CopyHandler
    {
        readonly string _source, _destination;
        readonly bool _overwrite, _move;
        readonly ProgressTracker _progressTracker;

        public CopyHandler(string source, string destination, bool overwrite, bool move, ProgressTracker progressTracker)
        {
            _source = source;
            _destination = destination;
            _overwrite = overwrite;
            _move = move;
            _progressTracker = progressTracker;
        }

        /// <summary>Copies (or moves) the file, creating the destination's folder; false and logged on failure.</summary>
        public bool TryCopy()
        {
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(_destination));
                Directory.CreateDirectory(folder);

                if (_move)
                    File.Move(_source, _destination, _overwrite);
                else
                    File.Copy(_source, _destination, _overwrite);

                return true;
            }
            catch (Exception ex)
            {
                string error = $"Failed to copy '{_source}' to '{_destination}' - {ex.Message}";
                Console.WriteLine(error);
                _progressTracker?.UpdateProgress("Error", error);
                return false;
            }
        }
    }

    public class ZipHandler
    {
        /// <summary>Zips the folder to zipPath; false and logged on failure.</summary>
        public bool TryZipDirectory(string directory, string zipPath, ProgressTracker progressTracker)
        {
            try
            {
                ZipFile.CreateFromDirectory(directory, zipPath);
                return true;
            }
            catch (Exception ex)
            {
                string error = $"Failed to zip '{directory}' to '{zipPath}' - {ex.Message}";
                Console.WriteLine(error);
                progressTracker?.UpdateProgress("Error", error);
                return false;
            }
        }
    }
}
