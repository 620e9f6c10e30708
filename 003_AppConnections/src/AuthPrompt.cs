namespace App.Connections {
  /// <summary>One keyboard-interactive prompt: its text and whether the answer is echoed.</summary>
  internal sealed class AuthPrompt {
    private string prompt;
    private bool echo;
    public AuthPrompt(string prompt, bool echo) { this.prompt = prompt; this.echo = echo; }
    public string GetPrompt() { return prompt; }
    public bool GetEcho() { return echo; }
  }
}
