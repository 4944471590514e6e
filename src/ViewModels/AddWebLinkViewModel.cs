/*
 * Holds the web address a user types when adding a link.
 */
namespace SollaVo.ViewModels
{
    class AddWebLinkViewModel
    {
        public string Url { get; set; }
    }
}
