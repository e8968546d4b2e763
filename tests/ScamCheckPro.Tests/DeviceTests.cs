/*
 * Builds real machine state: a Terminal Server registry value and a browser profile's Preferences
 * file. It then reads rows from DeviceHealth.Run by title, runs a row's Fix and runs the check
 * again to see the change. It also feeds hand-made preference JSON to BrowserHealth.ReadExtensions
 * and store figures to BrowserHealth.Judge. Each test removes what it created in a finally block.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ScamCheckPro.Tests;

/// <summary>The Device settings tab (DeviceHealth.Run) and the browser reading behind it.</summary>
public class DeviceTests
{
    /// <summary>
    /// With true the rows carry Fix actions; with false the remote-desktop row has none, as
    /// asserted below. Single throws unless the title occurs exactly once.
    /// </summary>
    static DeviceCheck Row(AppConfig cfg, string title) => DeviceHealth.Run(cfg, true).Single(d => d.Title == title);

    [Fact]
    public void RemoteDesktopRowReadsAndItsFixWritesFDenyTSConnections()
    {
        var cfg = AppConfig.Load();
        const string ts = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        // fDenyTSConnections set to 0 allows connections, so the row needs attention and offers
        // "Turn it off".
        using (var k = Registry.LocalMachine.CreateSubKey(ts)) k.SetValue("fDenyTSConnections", 0, RegistryValueKind.DWord);
        try
        {
            var row = Row(cfg, "Windows Remote Desktop");
            Assert.Equal(Health.Attention, row.Status);
            Assert.Equal("Turn it off", row.FixLabel);

            // The Fix returns null when it succeeds, and it writes 1 to the same value.
            Assert.Null(row.Fix!());
            using (var k = Registry.LocalMachine.OpenSubKey(ts)) Assert.Equal(1, k!.GetValue("fDenyTSConnections"));
            Assert.Equal(Health.Good, Row(cfg, "Windows Remote Desktop").Status);
            Assert.Null(DeviceHealth.Run(cfg, false).Single(d => d.Title == "Windows Remote Desktop").Fix);
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(ts, false); }
    }

    [Fact]
    public void BrowserRowsShowNotificationSitesAndSearchEngineAndTheFixBlocksTheSites()
    {
        var cfg = AppConfig.Load();
        // In the notification exceptions, setting 1 is allowed and 2 is blocked. Only the unknown
        // allowed site should appear in the detail; the already blocked one and the mail site
        // should not.
        var root = FlaggedTests.Profile(new JsonObject
        {
            ["profile"] = new JsonObject { ["name"] = "Pat", ["content_settings"] = new JsonObject { ["exceptions"] = new JsonObject { ["notifications"] = new JsonObject
            {
                ["https://win-prize-now.xyz:443,*"] = new JsonObject { ["setting"] = 1 },
                ["https://mail.google.com:443,*"] = new JsonObject { ["setting"] = 1 },
                ["https://blocked.example:443,*"] = new JsonObject { ["setting"] = 2 },
            } } } },
            ["default_search_provider_data"] = new JsonObject { ["template_url_data"] = new JsonObject
                { ["short_name"] = "Searchy", ["url"] = "https://searchy.example/?q={searchTerms}" } },
        });
        try
        {
            var note = Row(cfg, "Browser notifications");
            Assert.Equal(Health.Problem, note.Status);
            Assert.Contains("win-prize-now.xyz", note.Detail);
            Assert.DoesNotContain("google", note.Detail);
            var search = Row(cfg, "Browser search engine");
            Assert.Equal(Health.Attention, search.Status);
            // The detail is built as: browser (profile name) searches with short_name (host of the
            // search URL).
            Assert.Contains("Google Chrome (Pat) searches with Searchy (searchy.example)", search.Detail);

            // The Fix sets the flagged site to 2 in Preferences, and a fresh run then reports
            // Good.
            Assert.Null(note.Fix!());
            var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "Default", "Preferences")))!;
            Assert.Equal(2, prefs["profile"]!["content_settings"]!["exceptions"]!["notifications"]!["https://win-prize-now.xyz:443,*"]!["setting"]!.GetValue<int>());
            Assert.Equal(Health.Good, Row(cfg, "Browser notifications").Status);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ReadExtensionsSkipsBuiltInOnesAndReadsNameStateStoreAndJunk()
    {
        var dir = Path.Combine(Scratch.Root, "profile-" + Guid.NewGuid().ToString("N"));
        // "locales" is the version folder of extension b. It matches b's "path" entry, which is
        // relative to the Extensions folder.
        var locales = Path.Combine(dir, "Extensions", "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "1.0_0");
        Directory.CreateDirectory(Path.Combine(locales, "_locales", "en"));
        // The name is a __MSG_ placeholder, resolved through default_locale's messages.json. The
        // key is matched regardless of case (appName against APPNAME). The update_url gives Store
        // "edge".
        File.WriteAllText(Path.Combine(locales, "manifest.json"), """{"name":"__MSG_appName__","default_locale":"en","update_url":"https://edge.microsoft.com/extensionwebstorebase/v1/crx"}""");
        File.WriteAllText(Path.Combine(locales, "_locales", "en", "messages.json"), """{"APPNAME":{"message":"Coupon Finder"}}""");
        // Expected results: location 5 is skipped; b is disabled because disable_reasons is not
        // empty; c has location 4 and no store, so it is junk but not "known junk software"; d
        // comes from the web store; the last id marks a remote tool.
        var secure = JsonNode.Parse("""
            {"extensions":{"settings":{
              "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa":{"location":5,"manifest":{"name":"Built in"}},
              "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb":{"location":1,"path":"bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb/1.0_0","disable_reasons":[1]},
              "cccccccccccccccccccccccccccccccc":{"location":4,"manifest":{"name":"Super Search New Tab"}},
              "dddddddddddddddddddddddddddddddd":{"location":1,"from_webstore":true,"state":1,"manifest":{"name":"Google Search by Google"}},
              "inomeogfingihgjfjlpeplalcfajhgai":{"location":1,"from_webstore":true,"manifest":{"name":"Chrome Remote Desktop"}}}}}
            """) as JsonObject;
        // The regular Preferences add e, so entries from both files are read together.
        var prefs = JsonNode.Parse("""{"extensions":{"settings":{"eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee":{"location":1,"manifest":{"name":"My Mindspark Toolbar"}}}}}""") as JsonObject;

        // The last argument lists junk words; a name containing one gets "known junk software".
        // ToDictionary keys on the first letter of each id, so the ids differ in their first
        // letter.
        var exts = BrowserHealth.ReadExtensions(dir, prefs!, secure, ["mindspark"]).ToDictionary(e => e.Id[0]);

        Assert.False(exts.ContainsKey('a'));
        Assert.Equal(("Coupon Finder", false, "edge", ""), (exts['b'].Name, exts['b'].Enabled, exts['b'].Store, exts['b'].JunkWhy));
        Assert.Equal((true, "", true), (exts['c'].Enabled, exts['c'].Store, exts['c'].Junk));
        Assert.NotEqual("known junk software", exts['c'].JunkWhy);
        Assert.Equal(("chrome", false), (exts['d'].Store, exts['d'].Junk));
        Assert.Equal("chrome remote desktop", exts['i'].Remote);
        Assert.Null(exts['d'].Remote);
        Assert.Equal((true, "known junk software"), (exts['e'].Junk, exts['e'].JunkWhy));
    }

    /// <summary>
    /// No answer gives Unknown, and not listed gives Problem. A 1.8 rating from 40 ratings or only
    /// 20 users gives Attention. A 1.0 rating from just 2 ratings, or a good rating from many
    /// users, gives Good.
    /// </summary>
    [Theory]
    [InlineData(false, true, 0, 0, 0, "Unknown")]
    [InlineData(true, false, 0, 0, 0, "Problem")]
    [InlineData(true, true, 1.8, 40, 50_000, "Attention")]
    [InlineData(true, true, 1.0, 2, 50_000, "Good")]
    [InlineData(true, true, 4.6, 900, 20, "Attention")]
    [InlineData(true, true, 4.6, 900, 50_000, "Good")]
    public void JudgeWarnsOnlyOnATakenDownPoorlyRatedOrBarelyUsedListing(bool answered, bool listed, double rating, long ratings, long users, string want)
    {
        var info = answered ? new BrowserHealth.StoreInfo { Listed = listed, Rating = rating, Ratings = ratings, Users = users } : null;
        var (health, why) = BrowserHealth.Judge(info, "chrome");
        Assert.Equal(want, health.ToString());
        // A reason is given exactly when the health is Attention or Problem.
        Assert.Equal(health is Health.Attention or Health.Problem, why.Length > 0);
    }
}
