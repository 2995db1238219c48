/*
 * A notification record whose title, description and date must be set at creation; Type takes the
 * enum default if it is left unset.
 */
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Models
{
    public class NotificationModel
    {
        public required string Title { get; set; }
        public required string Description { get; set; }
        public InfoBarSeverity Type { get; set; }
        public required string Date { get; set; }
    }
}
