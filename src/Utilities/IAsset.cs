using SollaVo.Chromecast;
using System;
using System.Threading.Tasks;

namespace SollaVo.Utilities
{
    /// <summary>
    /// A file, web link or picture that a track plays, found by its network path through
    /// AssetHelper.
    /// </summary>
    interface IAsset
    {
        event EventHandler OnInitialized;
        event EventHandler OnDeleted;
        event EventHandler OnRenamed;

        /// <summary>
        /// Reads the asset's details, then raises OnInitialized. Runs once per asset: every call
        /// returns the same task, so a second caller waits for the first.
        /// </summary>
        Task Init();
        bool IsInitialized { get; }

        /// <summary>
        /// The file, null or empty for a web link. It follows the file when it is renamed.
        /// </summary>
        string SourceFilePath { get; }

        IConnectedDevice ConnectedDevice { get; set; }
        bool ForceConversion { get; set; }
        bool NeedsConversion { get; }

        /// <summary>
        /// The conversion's output file while the asset is converted, else null.
        /// </summary>
        string ConvertedFilePath { get; set; }

        /// <summary>
        /// Bytes sent to the device since the last load.
        /// </summary>
        long StreamedData { get; set; }
        DateTime StartLoadTime { get; set; }
        bool IsPlaying { get; set; }
        float StartTime { get; set; }
        bool IsSeeking { get; set; }
    }
}
