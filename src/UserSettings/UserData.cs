using SollaVo.ViewModels;

namespace SollaVo.UserSettings
{
    /// <summary>
    /// The conversion options kept in Settings. The defaults are those that "Reset to default"
    /// gives on a slow PC.
    /// </summary>
    public class UserData
    {
        public TranscodingSpeed TranscodingSpeed { get; set; } = TranscodingSpeed.ultrafast;
        public TranscodingQuality TranscodingQuality { get; set; } = TranscodingQuality.good;
        public bool ForceConversion { get; set; }
    }
}
