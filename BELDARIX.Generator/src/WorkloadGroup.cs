using System.Drawing;
using System.Text;
using BELDARIX.Engine;
using BELDARIX.Generator.Library;

namespace BELDARIX.Generator
{
    /// <summary>
    /// Represents a collection of workloads that run simultaneously, each with its own thread.
    /// </summary>
    public class WorkloadGroup
    {
        /// <summary>
        /// Returns a dictionary of all samples data inside of the Assets folder.
        /// </summary>
        internal Dictionary<string, string[]> DataSamples = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a collection of all workloads.
        /// </summary>
        public List<WorkloadUnit> Units { get; private set; } = new();

        /// <summary>
        /// Returns the path that the project file was loaded from.
        /// </summary>
        public string ProjectPath { get; private set; } = "";

        /// <summary>
        /// Returns the name of the project that was loaded.
        /// </summary>
        public string ProjectFile { get; private set; } = "";

        /// <summary>
        /// The name of the configuration file that can appear in top level folders within the workload folder
        /// </summary>
        public const string ConfigurationFileName = "@Configuration.txt";

        /// <summary>
        /// True if the active workload group has started (and therefore units are running).
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// True when the active workload group is in the process of being stopped.
        /// </summary>
        public bool IsStopping { get; set; }

        /// <summary>
        /// Delegate for the exception event.
        /// </summary>
        public delegate void ExceptionEvent(WorkloadGroup sender, SWGWorkloadException ex);

        /// <summary>
        /// Delegate for the status event.
        /// </summary>
        public delegate void StatusEvent(WorkloadGroup sender, string text, Color color);

        /// <summary>
        /// Delegate for the stopped event.
        /// </summary>
        public delegate void StoppedEvent(WorkloadGroup sender);

        /// <summary>
        /// Event that is fired when all active units stop.
        /// </summary>
        public event StoppedEvent? OnStopped;

        /// <summary>
        /// Event that is fired when an exception occurs.
        /// </summary>
        public event ExceptionEvent? OnException;

        /// <summary>
        /// Event that is fired when status information is supplied.
        /// </summary>
        public event StatusEvent? OnStatus;

        internal void InvokeExceptionEvent(SWGWorkloadException ex)
        {
            OnException?.Invoke(this, ex);
        }

        internal void InvokeStatusEvent(string text)
        {
            OnStatus?.Invoke(this, text, Color.Empty);
        }

        internal void InvokeStatusEvent(string text, Color color)
        {
            OnStatus?.Invoke(this, text, color);
        }

        /// <summary>
        /// Returns the name of the project without the extension.
        /// </summary>
        private string ProjectName => Path.GetFileNameWithoutExtension(ProjectFile);

        /// <summary>
        /// Loads the project file and all the enabled workloads that it contaies.
        /// </summary>
        /// <param name="projectFile"></param>
        /// <exception cref="SWGWorkloadException"></exception>
        public void LoadProject(string projectFile)
        {
            ProjectFile = projectFile;

            if (string.IsNullOrWhiteSpace(projectFile))
            {
                throw new SWGWorkloadException("No project file was specified.");
            }

            ProjectPath = Path.GetDirectoryName(Path.GetFullPath(projectFile)) ?? "";
            if (string.IsNullOrWhiteSpace(ProjectPath))
            {
                throw new SWGWorkloadException("No project path could be derived.");
            }

            Units = new();
            DataSamples = new(StringComparer.OrdinalIgnoreCase);

            string workloadsPath = Path.Combine(ProjectPath, "Workloads");
            string assetsPath = Path.Combine(ProjectPath, "Assets");

            if (!Directory.Exists(workloadsPath))
            {
                throw new SWGWorkloadException($"The project does not have a Workloads folder: {workloadsPath}");
            }

            if (Directory.Exists(assetsPath))
            {
                foreach (var assetFile in Directory.EnumerateFiles(assetsPath, "*.txt", SearchOption.AllDirectories).OrderBy(o => o, StringComparer.OrdinalIgnoreCase))
                {
                    string assetName = Path.GetFileNameWithoutExtension(assetFile);

                    var values = File.ReadLines(assetFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

                    if (!DataSamples.TryAdd(assetName, values))
                    {
                        InvokeExceptionEvent(
                            new SWGWorkloadException($"The asset [{assetName}] is defined more than once. Only the first is used.")
                            {
                                FileName = assetFile
                            }
                        );
                    }
                }
            }

            foreach (string workloadFile in Directory.EnumerateFiles(workloadsPath, "*.sql", SearchOption.AllDirectories)
                .OrderBy(o => o, StringComparer.OrdinalIgnoreCase).ToList())
            {
                WorkloadUnit workloadUnit = new(this);

                workloadUnit.LoadConfiguration(BuildWorkloadText(workloadsPath, workloadFile), workloadFile);
                
                Units.Add(workloadUnit);
            }
        }

        /// <summary>
        /// Collects and concatenates all workload configs inside of the /Workload folder along the way to the
        /// workload file. This allows each folder to contain a configuration file (though is not necessary) so that values
        /// can be set per folder and if the script file is at a lower level, values can be overridden.
        /// </summary>
        /// <param name="workloadsPath"></param>
        /// <param name="workloadFile"></param>
        /// <returns></returns>
        private static string BuildWorkloadText(string workloadsPath, string workloadFile)
        {
            var text = new StringBuilder();

            var dirs = new List<string>();
            string? current = Path.GetDirectoryName(workloadFile);

            // Walk up from workload file to root, then reverse to root -> bottom
            while (!string.IsNullOrEmpty(current))
            {
                dirs.Insert(0, current);

                if (string.Equals(Path.TrimEndingDirectorySeparator(current), Path.TrimEndingDirectorySeparator(workloadsPath), StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                current = Path.GetDirectoryName(current);
            }

            foreach (var dir in dirs)
            {
                var cfg = Path.Combine(dir, ConfigurationFileName);
                if (File.Exists(cfg))
                {
                    text.AppendLine(File.ReadAllText(cfg));
                }
            }

            text.AppendLine(File.ReadAllText(workloadFile));

            return text.ToString();
        }

        /// <summary>
        /// Collects statistics from all of the workloads within the project one time or as continual stream depending on start().
        /// </summary>
        /// <returns></returns>
        public StatisticsSnapshotCollection CollectStatisticsSnapshots()
        {
            var snapshot = new StatisticsSnapshotCollection();

            foreach (var workloadUnit in Units)
            {
                snapshot.Add(workloadUnit.Statistics.CollectSnapshot());
            }

            snapshot.WorkloadCount = Units.Count(o => o.IsRunning);

            return snapshot;
        }

        /// <summary>
        /// Start all workloads.
        /// </summary>
        public void Start()
        {
            InvokeStatusEvent($"Starting workload group [{ProjectName}].");

            IsRunning = true;

            foreach (var workloadUnit in Units)
            {
                if (workloadUnit.Config == null)
                {
                    InvokeStatusEvent($"Skipping workload [{Path.GetFileNameWithoutExtension(workloadUnit.FileName)}], it has a configuration error.", Color.Orange);
                    continue;
                }

                workloadUnit.Start();
            }
        }

        /// <summary>
        /// Stops all workload and all statistics collection.
        /// </summary>
        public void Stop()
        {
            IsStopping = true;

            InvokeStatusEvent($"Stopping workload group [{ProjectName}].");

            var activeWorkloads = Units.Where(o => o.IsRunning).ToList();

            foreach (var workloadUnit in activeWorkloads)
            {
                workloadUnit.AskToStop();
            }

            foreach (var workloadUnit in activeWorkloads)
            {
                workloadUnit.WaitOnStop();
            }

            IsRunning = false;
            IsStopping = false;

            InvokeStatusEvent($"Stopped workload group [{ProjectName}].");

            OnStopped?.Invoke(this);
        }

        /// <summary>
        /// Stops all workloads without waiting for them to finish.
        /// </summary>
        public void StopAsync()
        {
            IsStopping = true;
            Task.Run(() => { Stop(); });
        }

        /// <summary>
        /// Kills all running tasks and sets their cancelletion token, waits for the tasks to finish.
        /// </summary>
        public void Kill()
        {
            foreach (var workloadUnit in Units)
            {
                workloadUnit.Kill();
            }
        }
    }
}
