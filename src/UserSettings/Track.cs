namespace SollaVo.UserSettings
{
    /// <summary>
    /// One track as it is kept between runs: a file (SourcePath) or a web link (UrlPath), and
    /// the position it was left at.
    /// </summary>
    public class Track
    {
        public string SourcePath { get; set; }
        public string UrlPath { get; set; }
        public double LastTime { get; set; }
    }
}
