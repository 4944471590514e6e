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

        Task Init();
        bool IsInitialized { get; }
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
