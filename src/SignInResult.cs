/// <summary>
/// Plain holder of five settable strings, with no logic or validation.
/// </summary>
public class SignInResult {
    public string state { get; set; }
    public string code { get; set; }
    public string device { get; set; }
    public string token { get; set; }
    public string email { get; set; }
}
