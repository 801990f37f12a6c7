using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace RenraTo.Tests {

// The link exchange with the Fleet Manager stand-in, through MakerForm's own Api.
public class LinkTests {
    /// <summary>
    /// Origin and the helpers below are private to MakerForm, so reflection reaches them and the
    /// tests use its real request code.
    /// </summary>
    static readonly string Origin = (string)typeof(MakerForm).GetField("FleetOrigin", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    static object Call(string name, params object[] arguments) { return typeof(MakerForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }

    static Dictionary<string, object> Api(string path, Dictionary<string, object> body) { return (Dictionary<string, object>)Call("Api", path, body); }

    static string Start(string secret) {
        // Only the SHA-256 of the secret is sent at start. The secret itself travels only with
        // each poll.
        string linkId = (string)Api("/api/maker-link/start", new Dictionary<string, object>{{ "secret_sha256", Call("Sha256", secret) }})["link_id"];
        Assert.Matches("\\A[0-9a-f]{32}\\z", linkId);
        return linkId;
    }

    static string Poll(string linkId, string secret) { return (string)Api("/api/maker-link/poll", new Dictionary<string, object>{{ "link_id", linkId }, { "secret", secret }})["status"]; }

    [Fact]
    public void ApprovedLinkIsReadyWithValidDetails() {
        string secret = (string)Call("RandomHex", 32), linkId = Start(secret);
        Assert.Equal("pending", Poll(linkId, secret));
        // Approves as the page's form does: its action and hidden link_id.
        using (WebClient browser = new WebClient()) {
            string page = browser.DownloadString(Origin + "/make-node.html?link=" + linkId);
            // The regexes expect an unquoted action attribute and a double-quoted link_id value. A
            // change in the page markup breaks this test before the link logic is reached.
            browser.UploadValues(Origin + Regex.Match(page, "action=([^ >]+)").Groups[1].Value, new NameValueCollection{{ "link_id", Regex.Match(page, "name=link_id value=\"([^\"]*)\"").Groups[1].Value }});
        }
        Dictionary<string, object> ready = Api("/api/maker-link/poll", new Dictionary<string, object>{{ "link_id", linkId }, { "secret", secret }});
        Assert.Equal("ready", ready["status"]);
        Assert.Equal(Origin, ready["origin"]);
        // The hostname must be one DNS label: 1 to 63 lowercase letters, digits or hyphens,
        // neither starting nor ending with a hyphen.
        Assert.Matches("\\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\z", (string)ready["hostname"]);
        // The join code is five groups of four characters joined by hyphens, drawn from digits and
        // capitals without I, L, O and U.
        Assert.Matches("\\A[0-9A-HJKMNP-TV-Z]{4}(?:-[0-9A-HJKMNP-TV-Z]{4}){4}\\z", (string)ready["code"]);
    }

    [Fact]
    public void WrongSecretOrUnknownLinkIsNotPending() {
        string secret = (string)Call("RandomHex", 32), linkId = Start(secret);
        Assert.NotEqual("pending", Poll(linkId, (string)Call("RandomHex", 32)));
        Assert.NotEqual("pending", Poll((string)Call("RandomHex", 16), secret));
    }
}

}
