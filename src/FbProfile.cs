/*
 * Holds one parsed profile as Crawling.Parse fills it and Crawling.Save writes it to sp_facebook.
 * Every field defaults to empty instead of null, which First and the contact count rely on when
 * they test Length.
 */
namespace Seltavio;

public class FbProfile
{
    public string FbId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Holds all non-network outbound links, separated by spaces.
    /// </summary>
    public string Websites { get; set; } = string.Empty;
    public string Instagram { get; set; } = string.Empty;
    public string Twitter { get; set; } = string.Empty;
    public string Tiktok { get; set; } = string.Empty;
    public string Youtube { get; set; } = string.Empty;
    public string Linkedin { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string WhatsApp { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Introduction { get; set; } = string.Empty;
    /// <summary>
    /// Set as local time text; it is not one of the columns Save writes.
    /// </summary>
    public string CrawlingTime { get; set; } = string.Empty;
}
