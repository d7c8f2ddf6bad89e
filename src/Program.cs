/*
 * Shows a small window where a pairing code is exchanged for a bearer token. A three-second timer
 * then polls the service and switches the same window between a normal dialog and a maximized,
 * topmost cover. Request is the only network path, and it turns error replies into exceptions
 * whose message both callers show in the status label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ElleLin
{
  internal static class Program
  {
    [STAThread]
    private static void Main()
    {
      // Assignment replaces the protocol set rather than adding to it, so every request in this
      // process uses TLS 1.2 only.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      ServicePointManager.Expect100Continue = false;
      Application.EnableVisualStyles();
      Application.Run(new AgentForm());
    }
  }

  public class AgentForm : Form
  {
    private static readonly string Api = Environment.GetEnvironmentVariable("AGENT_API") ?? "https://ellelin.example";
    private TextBox codeBox;
    private Label status;
    private Timer timer;
    private string token;
    /// <summary>
    /// Holds the last fetched policy value, and only a successful poll changes it.
    /// </summary>
    private bool locked;

    public AgentForm()
    {
      Text = "ElleLin · Windows";
      Width = 480;
      Height = 300;
      BackColor = Color.FromArgb(15, 45, 54);
      ForeColor = Color.White;
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;

      var title = new Label { Text = "Çocuk PC ajanı", Left = 24, Top = 20, Width = 420, Height = 36, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.White };
      var hint = new Label { Text = "Ebeveyn panelindeki Windows eşleme kodunu yazın (ör. 903441).", Left = 24, Top = 58, Width = 420, ForeColor = Color.White };
      codeBox = new TextBox { Left = 24, Top = 90, Width = 220, Text = "903441" };
      var btn = new Button { Text = "Bağlan", Left = 256, Top = 88, Width = 120, Height = 28, BackColor = Color.FromArgb(26, 138, 130), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
      btn.Click += (_, __) => Pair();
      status = new Label { Text = "İndirdiğiniz bu EXE çocuğun bilgisayarında çalışır. Site yalnızca dosyayı verir.", Left = 24, Top = 140, Width = 420, Height = 100, ForeColor = Color.White };

      Controls.Add(title);
      Controls.Add(hint);
      Controls.Add(codeBox);
      Controls.Add(btn);
      Controls.Add(status);

      // The timer starts stopped, and only a successful Pair starts it, so polls never run before
      // a token exists. Tick runs on the UI thread, which lets Poll change the form directly, but
      // each request blocks the window while it runs.
      timer = new Timer { Interval = 3000 };
      timer.Tick += (_, __) => Poll();
    }

    private void Pair()
    {
      try
      {
        var body = "{\"pairingCode\":\"" + Esc(codeBox.Text.Trim()) + "\",\"name\":\"Windows PC\",\"kind\":\"windows\"}";
        var json = Request("POST", "/v1/devices/pair", body, null);
        // Field returns an empty string for a missing key, so a reply without a token reaches the
        // throw below and is shown whole.
        token = Field(json, "token");
        if (string.IsNullOrEmpty(token)) throw new Exception(json);
        status.Text = "Bağlandı. Ebeveyn telefondan kilitlerse bu ekran kilitlenir.";
        timer.Start();
        // Applies the policy at once instead of after the first three-second tick.
        Poll();
      }
      catch (Exception ex) { status.Text = "Bağlanamadı: " + ex.Message; }
    }

    private void Poll()
    {
      if (string.IsNullOrEmpty(token)) return;
      try
      {
        // If either call throws, locked and the window keep their last state and only the status
        // text changes.
        Request("POST", "/v1/agent/heartbeat", "{}", token);
        var json = Request("GET", "/v1/agent/policy", null, token);
        // Any value other than true, including a missing key, counts as unlocked.
        locked = Field(json, "locked") == "true";
        var name = Field(json, "childName");
        status.Text = locked ? name + " — CİHAZ KİLİTLİ" : name + " — cihaz açık";
        if (locked)
        {
          FormBorderStyle = FormBorderStyle.None;
          WindowState = FormWindowState.Maximized;
          TopMost = true;
          BackColor = Color.FromArgb(18, 20, 22);
        }
        else
        {
          TopMost = false;
          FormBorderStyle = FormBorderStyle.FixedSingle;
          WindowState = FormWindowState.Normal;
          BackColor = Color.FromArgb(15, 45, 54);
        }
      }
      catch (Exception ex) { status.Text = "Senkron: " + ex.Message; }
    }

    private static string Esc(string s)
    {
      // Backslashes are doubled first, so the backslashes added before quotes are not doubled
      // again; null becomes an empty string.
      return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Matches the first "key": anywhere in the text, ignoring case. For {"locked": true} it skips
    /// the space, stops at the brace and returns "true"; quoted values come back unchanged from
    /// between the quotes.
    /// </summary>
    private static string Field(string json, string key)
    {
      var marker = "\"" + key + "\":";
      var i = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
      if (i < 0) return "";
      i += marker.Length;
      while (i < json.Length && json[i] == ' ') i++;
      if (i < json.Length && json[i] == '"')
      {
        var q = json.IndexOf('"', i + 1);
        return q > i ? json.Substring(i + 1, q - i - 1) : "";
      }
      var end = i;
      while (end < json.Length && ",}]".IndexOf(json[end]) < 0) end++;
      return json.Substring(i, end - i).Trim().ToLowerInvariant();
    }

    private static string Request(string method, string path, string body, string bearer)
    {
      var req = (HttpWebRequest)WebRequest.Create(Api + path);
      req.Method = method;
      req.ContentType = "application/json";
      req.Accept = "application/json";
      req.UserAgent = "ElleLinWindows/1.0";
      req.KeepAlive = false;
      if (!string.IsNullOrEmpty(bearer)) req.Headers["Authorization"] = "Bearer " + bearer;
      if (body != null)
      {
        var data = Encoding.UTF8.GetBytes(body);
        using (var stream = req.GetRequestStream())
          stream.Write(data, 0, data.Length);
      }
      try
      {
        using (var response = (HttpWebResponse)req.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
          return reader.ReadToEnd();
      }
      catch (WebException ex)
      {
        // Failures with no reply, such as a timeout, rethrow the original exception; otherwise the
        // server's error body becomes the message.
        if (ex.Response == null) throw;
        using (var r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
          throw new Exception(r.ReadToEnd());
      }
    }
  }
}
