/*
 * Plain data holder with four publicly settable string properties and no logic.
 */
public class Announcement {
    public string product { get; set; }
    public string version { get; set; }
    public string title { get; set; }
    public string body { get; set; }
}
