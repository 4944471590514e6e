namespace SollaVo.ViewModels
{
    /// <summary>
    /// The picture quality of a conversion, lowest first.
    /// </summary>
    public enum TranscodingQuality
    {
        low,
        medium,
        good,
        best
    }
}
