/*
 * Drives a real AgentForm against the Service stub over loopback. Each test starts a fresh Service
 * with code 903441 and child Elif, fills and clicks the form's controls and reads its status
 * label; Dispose closes both. Lock changes reach the form only on its own ticks, so those tests
 * pump messages through WaitFor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using ElleLin;
using Stubs;
using Xunit;

namespace Agent.Tests
{
  // One class, so the tests run one at a time against the one port that Api reads at start.
  public class AgentTests : IDisposable
  {
    private static readonly int Port;
    private readonly Service service;
    private readonly AgentForm form = new AgentForm();

    static AgentTests()
    {
      // Binding port 0 lets the system pick a free loopback port, which is read and then released
      // so Service can bind it.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      Port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Environment.SetEnvironmentVariable("AGENT_API", "http://127.0.0.1:" + Port);
    }

    public AgentTests()
    {
      service = new Service(Port, "903441", "Elif");
      form.Show();
    }

    public void Dispose()
    {
      form.Dispose();
      service.Dispose();
    }

    /// <summary>
    /// The status is taken to be the last Label among the form's controls.
    /// </summary>
    private Label Status => form.Controls.OfType<Label>().Last();

    private void Pair(string code)
    {
      form.Controls.OfType<TextBox>().Single().Text = code;
      form.Controls.OfType<Button>().Single().PerformClick();
    }

    private void WaitFor(Func<string, bool> seen)
    {
      // Pumps the form's messages until the predicate holds or 10 seconds pass; a timeout does not
      // fail here, the assertion after it does.
      var clock = Stopwatch.StartNew();
      while (!seen(Status.Text) && clock.Elapsed.TotalSeconds < 10) Application.DoEvents();
    }

    [Fact]
    public void PairingShowsTheChildAndRecordsTheDevice()
    {
      Pair("903441");

      // Checked with no wait, so the pairing reply is handled within the click.
      Assert.Equal("Elif — cihaz açık", Status.Text);
      Assert.Equal(FormBorderStyle.FixedSingle, form.FormBorderStyle);
      Assert.False(form.TopMost);
      Assert.Equal(("Windows PC", "windows"), Assert.Single(service.Devices.Values));
    }

    [Fact]
    public void TheNextTickFollowsTheParentsLock()
    {
      Pair("903441");

      service.Locked = true;
      WaitFor(text => text.EndsWith("KİLİTLİ"));
      Assert.Equal("Elif — CİHAZ KİLİTLİ", Status.Text);
      Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
      Assert.True(form.TopMost);

      service.Locked = false;
      WaitFor(text => text.EndsWith("açık"));
      Assert.Equal("Elif — cihaz açık", Status.Text);
      Assert.Equal(FormBorderStyle.FixedSingle, form.FormBorderStyle);
      Assert.False(form.TopMost);
    }

    [Fact]
    public void ServiceErrorsShowInTheStatus()
    {
      Pair("111111");
      Assert.Equal("Bağlanamadı: {\"error\":\"unknown pairing code: 111111\"}", Status.Text);
      Assert.Empty(service.Devices);

      Pair("903441");
      service.Locked = true;
      WaitFor(text => text.EndsWith("KİLİTLİ"));
      // With the listener closed the next tick fails: the status reports it while the form keeps
      // its locked style.
      service.Dispose();
      WaitFor(text => text.StartsWith("Senkron: "));
      Assert.StartsWith("Senkron: ", Status.Text);
      Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
      Assert.True(form.TopMost);
    }

    [Theory]
    [InlineData("Field", "{\"token\":\"a\"}", "locked", "")]
    [InlineData("Field", "{\"locked\": true}", "locked", "true")]
    [InlineData("Field", "{\"LOCKED\":TRUE}", "locked", "true")]
    [InlineData("Field", "{\"childName\":\"Ayşe\"}", "childName", "Ayşe")]
    [InlineData("Esc", "a\\\"b", null, "a\\\\\\\"b")]
    [InlineData("Esc", null, null, "")]
    public void JsonRules(string rule, string text, string key, string expected)
    {
      // Field takes text and key, Esc only text; the cases expect a missing key to give an empty
      // string and the key's case not to matter.
      var method = typeof(AgentForm).GetMethod(rule, BindingFlags.NonPublic | BindingFlags.Static);
      var args = rule == "Esc" ? new object[] { text } : new object[] { text, key };
      Assert.Equal(expected, method.Invoke(null, args));
    }
  }
}
