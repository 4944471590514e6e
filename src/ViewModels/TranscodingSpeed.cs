namespace SollaVo.ViewModels
{
    /// <summary>
    /// The x264 presets, fastest first. The names are passed to ffmpeg as they are.
    /// </summary>
    public enum TranscodingSpeed
    {
        ultrafast,
        superfast,
        veryfast,
        faster,
        fast,
        medium,
        slow,
        slower,
        veryslow
    }
}
