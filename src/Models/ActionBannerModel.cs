using System;
using System.Threading.Tasks;

namespace MineTec.Models
{
    public enum ActionBannerType
    {
        Info,
        Warning
    }

    /// <summary>
    /// What an ActionBanner shows: a message and one button whose action returns the status text
    /// that replaces the message.
    /// </summary>
    public class ActionBannerModel
    {
        public ActionBannerType Type { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ButtonContent { get; set; } = string.Empty;
        public Func<Task<string>>? ButtonAction { get; set; }

        /// <summary>
        /// Seconds the banner stays once shown, and again once its status is shown. 0 keeps it
        /// until the user clicks the button or closes it; the status then stays a few seconds.
        /// </summary>
        public int DismissSeconds { get; set; }
    }
}
