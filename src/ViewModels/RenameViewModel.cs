/*
 * Holds the text for a new name as a plain property with no change notification.
 */
namespace SollaVo.ViewModels
{
    class RenameViewModel
    {
        public string NewName { get; set; }
    }
}
