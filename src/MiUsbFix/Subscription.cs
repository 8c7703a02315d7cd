using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MiUsbFix {
  sealed class SubscriptionTicket {
    public string Address { get; set; }
    public int Port { get; set; }
    public string User { get; set; }
    public string FrpToken { get; set; }
    public string Token { get; set; }
  }

  sealed class TrialEndedException : Exception {
    public TrialEndedException(string message) : base(message) {}
  }

  sealed class ActivationRequiredException : Exception {
    public ActivationRequiredException(string message) : base(message) {}
  }

  // Client of the ALMERIO panel. Each credential it receives is kept DPAPI-protected in the
  // profile, like the pilot token.
  static class Subscription {
    static readonly Uri Api = new Uri("https://painel.example/almerio/api/");
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    static readonly string DeviceFile = Path.Combine(Pilot.Profile, "device.dpapi");
    static readonly string TrialFile = Path.Combine(Pilot.Profile, "trial.dpapi");
    static readonly string GuestFile = Path.Combine(Pilot.Profile, "guest.dpapi");

    // The edition is fixed by the build's update channel, so it is read once.
    static readonly bool SubscriptionEdition = EvroMex.Updater.ResourceText("ALMERIO.UPDATE.CHANNEL") != "pilot";

    public static bool Enabled { get { return SubscriptionEdition; } }
    public static bool HasDevice { get { return File.Exists(DeviceFile); } }
    public static bool UsingTrial { get { return File.Exists(TrialFile); } }
    public static bool HasGuestDevice { get { return File.Exists(GuestFile); } }

    public static void EndTrial() { File.Delete(TrialFile); }

    public static Task ActivateAsync(string code) { return Redeem("activate", code, DeviceFile); }
    public static Task StartTrialAsync(string code) { return Redeem("trial", code, TrialFile); }
    public static Task ActivateGuestAsync(string code) { return Redeem("guest", code, GuestFile); }

    public static async Task<DateTime> TrialUntilAsync() {
      var answer = await Send(HttpMethod.Get, "trial", Credential(TrialFile)).ConfigureAwait(false);
      return DateTime.Parse(Field(answer, "until"), CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
    }

    public static async Task<string> CustomerLinkAsync() {
      return Field(await Send(HttpMethod.Get, "customer-link", Credential(DeviceFile, TrialFile)).ConfigureAwait(false), "link");
    }

    public static async Task<string> RedirectorKeyAsync() {
      var credential = Enabled ? Credential(DeviceFile, TrialFile) : Credential(GuestFile);
      return Field(await Send(HttpMethod.Get, "redirector-key", credential).ConfigureAwait(false), "key");
    }

    public static async Task<SubscriptionTicket> ConnectAsync() {
      var answer = await Send(HttpMethod.Post, "connect", Credential(DeviceFile, TrialFile)).ConfigureAwait(false);
      int port;
      if (!int.TryParse(Field(answer, "port"), NumberStyles.None, CultureInfo.InvariantCulture, out port))
        throw new InvalidOperationException("O painel respondeu de forma inesperada.");
      return new SubscriptionTicket {
        Address = Field(answer, "address"), Port = port, User = Field(answer, "user"),
        FrpToken = Field(answer, "frpToken"), Token = Field(answer, "token")
      };
    }

    static async Task Redeem(string path, string code, string file) {
      var body = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "code", code } });
      var answer = await Send(HttpMethod.Post, path, null, body).ConfigureAwait(false);
      var credential = Encoding.UTF8.GetBytes(Field(answer, "credential"));
      Directory.CreateDirectory(Pilot.Profile);
      try { Activation.WriteProtected(file, credential); }
      finally { Array.Clear(credential, 0, credential.Length); }
    }

    // The first stored credential among the files, in order. Without one the user has to enter a
    // code again.
    static string Credential(params string[] files) {
      foreach (var file in files) {
        if (!File.Exists(file)) continue;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) {}
      }
      throw new ActivationRequiredException("Entre com o código do teste ou do plano.");
    }

    static async Task<Dictionary<string, object>> Send(HttpMethod method, string path, string credential, string body = null) {
      HttpResponseMessage response;
      string text;
      using (var request = new HttpRequestMessage(method, new Uri(Api, path))) {
        if (credential != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        try {
          response = await Http.SendAsync(request).ConfigureAwait(false);
          text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        } catch (HttpRequestException) {
          throw new InvalidOperationException("O painel do ALMERIO não respondeu. Confira sua conexão.");
        } catch (TaskCanceledException) {
          throw new InvalidOperationException("O painel do ALMERIO não respondeu. Confira sua conexão.");
        }
      }
      Dictionary<string, object> answer = null;
      try { answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
      catch (ArgumentException) {} catch (InvalidOperationException) {}
      string message;
      using (response) {
        message = answer != null && answer.ContainsKey("message") ? answer["message"] as string : null;
        if (response.StatusCode == (HttpStatusCode)410)
          throw new TrialEndedException(message ?? "O teste terminou. Entre com o código do plano.");
        if (credential != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
          throw new ActivationRequiredException(message ?? "O acesso deste PC foi encerrado. Entre com o código do plano.");
        if (!response.IsSuccessStatusCode || answer == null)
          throw new InvalidOperationException(message ?? "O painel do ALMERIO recusou o pedido.");
      }
      return answer;
    }

    static string Field(Dictionary<string, object> answer, string name) {
      object value;
      if (!answer.TryGetValue(name, out value) || value == null || Convert.ToString(value, CultureInfo.InvariantCulture).Length == 0)
        throw new InvalidOperationException("O painel respondeu de forma inesperada.");
      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
  }
}
