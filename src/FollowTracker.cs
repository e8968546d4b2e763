using System;
using System.Collections.Generic;
using System.Linq;

namespace ScamCheckPro;

/// <summary>
/// Works out how the page that just opened was reached. It may have been clicked from a page
/// that had already been checked, opened from a link copied out of one, or typed from the
/// message being read. Anything else is not followed.
/// </summary>
internal sealed class FollowTracker
{
    public enum How { Clicked, Copied, Typed }

    private (DateTime at, ClickThrough.Context ctx)? _click;
    private readonly List<(DateTime at, List<string> sites, ClickThrough.Context ctx)> _copies = new();

    /// <summary>How long after a click the page that opens still counts as the one clicked.</summary>
    public static readonly TimeSpan ClickWindow = TimeSpan.FromSeconds(15);

    /// <summary>Copy a link, paste it, and let the browser take a few minutes itself.</summary>
    public static readonly TimeSpan CopyWindow = TimeSpan.FromMinutes(30);

    /// <summary>How recently the current message must have been seen for a typed address to count.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(5);

    // ---- what has been handed out -----------------------------------------------------

    public void Clicked(DateTime at, ClickThrough.Context ctx)
    {
        // A null context clears any pending click instead of recording one.
        _click = ctx != null ? (at, ctx) : null;
    }

    /// <summary>Any click that wasn't on one of our links spends it.</summary>
    public void ClickedElsewhere(DateTime at)
    {
        // Only a click at or after the recorded one spends it, so an older click reported late
        // leaves it in place.
        if (_click is { } c && c.at <= at) _click = null;
    }

    public void Left()
    {
        _click = null;
    }

    public void Copied(DateTime at, string text, ClickThrough.Context ctx)
    {
        if (ctx == null) return;
        var sites = ClickThrough.SitesIn(text);
        if (sites.Count == 0) return;
        _copies.Add((at, sites, ctx));
        // At most 20 copies are kept, and the oldest is dropped first.
        if (_copies.Count > 20) _copies.RemoveAt(0);
    }

    // ---- what has just been opened ----------------------------------------------------

    /// <summary>
    /// How the page that just finished loading at <paramref name="url"/> was reached, if it came
    /// from a click, a copied link, or the message currently being read.
    /// <paramref name="isNew"/> is what makes it mean anything: landing on a page again
    /// while you sit on it is not arriving there.
    /// </summary>
    public (ClickThrough.Context ctx, How how)? Page(DateTime now, string url, bool isNew, ClickThrough.Context current, DateTime mailSeenUtc)
    {
        var parsed = ClickThrough.Parse(url);
        // An address that can't be parsed returns null here, before the pending click is spent.
        if (parsed is null) return null;

        // Consumed here, whatever the answer: the page is new, so that's what the click answered for.
        var click = _click;
        _click = null;

        if (!isNew) return null;
        // The click must be between 0 and 15 seconds before the page. A click 16 seconds earlier,
        // or one stamped after the page, doesn't count.
        if (click is { } c && now - c.at >= TimeSpan.Zero && now - c.at <= ClickWindow) return (c.ctx, How.Clicked);

        var site = SiteFactsService.RegistrableOf(parsed.Value.Item1);
        // With no registrable site there is nothing to match against copies or the message.
        if (site.Length == 0) return null;

        _copies.RemoveAll(x => now - x.at > CopyWindow);
        // Newest first, so the latest copy that names the site supplies the context.
        for (int i = _copies.Count - 1; i >= 0; i--)
            if (_copies[i].sites.Contains(site)) return (_copies[i].ctx, How.Copied);

        // Counts as typed only if the message was seen no more than 5 minutes ago and lists the
        // same registrable site.
        if (current?.Sites != null && now - mailSeenUtc <= Fresh && current.Sites.Contains(site)) return (current, How.Typed);

        return null;
    }
}
