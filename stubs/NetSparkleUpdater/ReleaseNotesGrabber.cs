// Stand-in for the NetSparkleUpdater library (not served here): gathers the release notes of the offered updates.
using System.Text;

namespace NetSparkleUpdater
{
    public class ReleaseNotesGrabber
    {
        /// <summary>
        /// Plain text, newest first: each item's short version, then its description, or when it has none
        /// the text at its sparkle:releaseNotesLink (or why that could not be fetched).
        /// </summary>
        public async Task<string> DownloadAllReleaseNotes(List<AppCastItem> items)
        {
            StringBuilder notes = new StringBuilder();
            foreach (AppCastItem item in items)
            {
                string text = item.Description;
                if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrEmpty(item.ReleaseNotesLink))
                {
                    try
                    {
                        text = await SparkleUpdater.Http.GetStringAsync(item.ReleaseNotesLink);
                    }
                    catch (Exception e)
                    {
                        text = e.Message;
                    }
                }
                notes.AppendLine(item.ShortVersion).AppendLine(text?.Trim()).AppendLine();
            }
            return notes.ToString().Trim();
        }
    }
}
