/*
 * Holds an embedded pipe-separated table of remote-control, junk-browser, unwanted, spying, crypto
 * and terminal programs, parsed once into Tool records and cached in a list and three lookup
 * dictionaries that share one lock. ApplyTo merges the names of the categories AppConfig enables
 * into the config's block lists, then strips remote-control entries when that blocking is off. The
 * lookup helpers map a process name, keyword, product or host back to its catalogue tool. The
 * store and package helpers build search terms, whole-word matches and package-name substrings
 * from the same table, leaving out tools the user ignores. The remaining members turn a category
 * string into message text and labels.
 */
namespace ScamCheckPro;

/// <summary>
/// One list of the programs people use to hand a scammer control of the
/// computer, and of other unwanted programs. It holds how to recognise each
/// one and where its names go in the config (blocked process names,
/// publisher keywords, download hosts, store terms).
/// </summary>
internal static class ToolCatalog
{
    /// <summary>
    /// These are the category strings. Parse stores each '#' header lowercased, so a header must
    /// equal one of these for Enabled, ApplyTo, the store helpers and the message switches to treat
    /// its tools specially. Any other header gets default handling: always enabled, and worded as
    /// remote-control in the messages.
    /// </summary>
    public const string Remote = "remote";
    /// <summary>
    /// Junk-browser tools are handled like the blocking categories, but ApplyTo also copies their
    /// publisher keywords into PupKeywords.
    /// </summary>
    public const string Browser = "browser";
    /// <summary>
    /// PUP tools contribute publisher keywords only to PupKeywords, never to the process or
    /// publisher block lists. StoreProductTerms and PackageTokens skip them entirely, but their
    /// domains still reach BlockedDownloadDomains.
    /// </summary>
    public const string Pup = "pup";
    public const string Spy = "spy";
    public const string Crypto = "crypto";
    public const string Ssh = "ssh";

    /// <summary>
    /// One entry per tool. Pipe-separated columns; multiple values inside a
    /// column are comma-separated. Lines starting with # switch the active category.
    ///   product | display name | processes | publishers | domains | store terms
    /// </summary>
    private const string Data = """

#remote
anydesk|AnyDesk|anydesk|anydesk|anydesk.com,anydesk.net,anydesk.de|anydesk
teamviewer|TeamViewer|teamviewer,teamviewer_desktop,teamviewer_service,tv_w32,tv_x64,teamviewerqs,quicksupport,hostd|teamviewer|teamviewer.com,download.teamviewer.com,get.teamviewer.com,teamviewer.cn|teamviewer,quicksupport
ultraviewer|UltraViewer|ultraviewer,ultraviewer_desktop,ultraviewer_service|ultraviewer|ultraviewer.net,ultraviewer.com|ultraviewer
screenconnect|ScreenConnect|screenconnect,screenconnect.clientservice,screenconnect.windowsclient,connectwisecontrol,connectwisechat|screenconnect,connectwise|screenconnect.com,connectwise.com,connectwisecontrol.com,connectwise.net|screenconnect,connectwise control
logmein|LogMeIn|logmein,lmiignition,logmeinrescue,lmi_rescue|logmein|logmein.com,logmeinrescue.com,logmein123.com,123rescue.com,gotomypc.com,secure.logmeinrescue.com|logmein,gotomypc
gotoassist|GoToAssist|gotoassist,g2ax_customer_downloader,g2ax_host,gotoresolve,gotoresolveprocesschecker|gotoassist,goto technologies,goto resolve|gotoassist.com,fastsupport.gotoassist.com,goto.com,gotoresolve.com,goto-resolve.com|gotoassist,goto resolve
supremo|Supremo|supremo,supremohelper,supremoservice|supremo,nanosystems|supremocontrol.com,getsupremo.com,nanosystems.it|supremo
ammyy|Ammyy Admin|ammyy,aa_v3|ammyy|ammyy.com|ammyy
showmypc|ShowMyPC|showmypc|showmypc|showmypc.com|showmypc
aeroadmin|AeroAdmin|aeroadmin|aeroadmin|aeroadmin.com|aeroadmin
rustdesk|RustDesk|rustdesk|rustdesk|rustdesk.com|rustdesk
remotepc|RemotePC|remotepc,rpcsuite|remotepc|remotepc.com|remotepc
splashtop|Splashtop|splashtop,sragent,srserver,srservice,splashtopsos,strwinclt|splashtop|splashtop.com,splashtop.eu|splashtop
remote utilities|Remote Utilities|remoteutilities,rutserv,rfusclient|remote utilities|remoteutilities.com,rutviewer.com|remote utilities
litemanager|LiteManager|litemanager,romserver,romviewer|litemanager|litemanager.com|litemanager
radmin|Radmin|radmin,rserver3,famitrfc|radmin,famatech|radmin.com,famatech.com,radmin-vpn.com|radmin
dwservice|DWService|dwagent,dwservice|dwservice|dwservice.net|dwservice
zoho assist|Zoho Assist|za_access,za_connect,zaservice,zohoassist|zoho assist|assist.zoho.com,join.zoho.com,zohoassist.com,assist.zoho.eu|zoho assist
vnc|VNC|vncviewer,winvnc,tvnserver,uvnc_service,winwvc,vncserver,tigervnc,vncserverui|realvnc,tightvnc,ultravnc,tigervnc|realvnc.com,tightvnc.com,uvnc.com,ultravnc.com,ultravnc.net,uvnc.eu,tigervnc.org,novnc.com,vnc.com,vncconnect.com|vnc,realvnc,tightvnc,ultravnc,tigervnc
nomachine|NoMachine|nxservice,nxd,nxnode,nxserver,nxplayer,nxclient,nxexec|nomachine|nomachine.com|nomachine
chrome remote desktop|Chrome Remote Desktop|remoting_host,remotedesktophost,remoting_desktop|chrome remote desktop|remotedesktop.google.com|chrome remote desktop
quick assist|Quick Assist|quickassist|quick assist|remoteassistance.support.services.microsoft.com|quick assist
windows remote assistance|Windows Remote Assistance|msra||||
netsupport|NetSupport|client32,pcictlui|netsupport|netsupportsoftware.com,netsupportmanager.com|netsupport
atera|Atera|ateraagent,atera_agent|atera networks,atera|atera.com|atera
action1|Action1|action1_agent,action1_remote|action1|action1.com|action1
ninjaone|NinjaOne|ninjarmmagent,ninjarmmagentpatcher|ninjarmm,ninjaone|ninjaone.com,ninjarmm.com|ninjaone
meshcentral|MeshCentral|meshagent|meshcentral|meshcentral.com|meshcentral
tactical rmm|Tactical RMM|tacticalrmm|tactical rmm|tacticalrmm.com|tactical rmm
simplehelp|SimpleHelp|simplehelp,simplegatewayservice|simplehelp|simple-help.com|simplehelp
anyviewer|AnyViewer|anyviewer|anyviewer|anyviewer.com|anyviewer
hoptodesk|HopToDesk|hoptodesk|hoptodesk|hoptodesk.com|hoptodesk
todesk|ToDesk|todesk,todesk_service|todesk|todesk.com|todesk
awesun|AweSun|awesun,sunloginclient|awesun,sunlogin|awesun.app,awesun.com,awesun.cn,oray.com,sunlogin.oray.com,sunlogin.com,aweray.com|awesun,sunlogin
getscreen|Getscreen.me|getscreen|getscreen|getscreen.me,go.getscreen.me|getscreen
iperius remote|Iperius Remote|iperiusremote|iperius remote|iperiusremote.com|iperius remote
isl online|ISL Online|isllight,isllightclient,islalwayson|isl online|islonline.com,islonline.net|isl online
bomgar|BeyondTrust Remote Support|bomgar-scc,bomgar-rdp|bomgar,beyondtrust remote support|bomgar.com,beyondtrust.com|beyondtrust,bomgar
pulseway|Pulseway|pcmonitorsrv,pcmonitormanager|pulseway|pulseway.com|pulseway
fleetdeck|FleetDeck|fleetdeck_agent,fleetdeck_commander|fleetdeck|fleetdeck.io|fleetdeck
parsec|Parsec|parsecd|parsec cloud|parsec.app,parsecgaming.com,parsec.gg|parsec
mikogo|Mikogo|mikogo,mikogo-host,mikogo4|mikogo,beamyourscreen|mikogo.com,beamyourscreen.com|mikogo
techinline|Techinline|techinline||techinline.com|techinline
deskin|DeskIn|deskin|deskin|deskin.io,deskin.com|deskin
raylink|RayLink|raylink,raylink_service|raylink|raylink.live,raylink.com|raylink
helpwire|HelpWire|helpwire|helpwire|helpwire.app|helpwire
gotohttp|GotoHTTP|gotohttp|gotohttp|gotohttp.com|gotohttp
dameware|DameWare|dwrcs,dwrcst,dwrcc|dameware|dameware.com|dameware
pdq connect|PDQ Connect|pdq-connect-agent,pdq-connect-updater|pdq connect||pdq connect
level|Level|level-windows-amd64|level.io|level.io|
syncro|Syncro|syncro.overwatch,syncroagent|syncro msp||
datto rmm|Datto RMM|aemagent|centrastage,datto rmm|centrastage.net|
itarian|Itarian|itsmagent,rmmservice|itarian|itarian.com|
n-able take control|N-able Take Control|basupsrvc,basupsrvcupdate,basuptshelper|beanywhere|beanywhere.com|
rsupport|Rsupport|rview,rsupport|rsupport|rsupport.com|rsupport
#browser
wave browser|Wave Browser|wave,wavebrowser,wavesor,waveupdater|wave browser,wavesor|wavebrowser.co,wavebrowser.com,wavebrowser.io,wavebrowser.org,wavesor.com,wavesor.net|wave browser
blazer browser|Blazer Browser|blazer,blazerbrowser,blazerupdater|blazer browser|blazerbrowser.com,blazerbrowser.net,blazerbrowser.co,printwithblazer.com|blazer browser
onelaunch|OneLaunch|onelaunch,onelaunchupdater,onelaunch.browser|onelaunch|onelaunch.com,onelaunch.co|onelaunch
shift browser|Shift||shift browser||
polarity|Polarity Browser Assistant||polarity||
torch browser|Torch Browser||torch browser|torchbrowser.com|torch browser
chedot|Chedot Browser|chedot|chedot|chedot.com|chedot
pdf pro browser|PDF Pro Browser|pdfpro,mybrowser,fastsearch|pdf pro browser||
#pup
mindspark|Mindspark / MyWay||mindspark|mindspark.com,myway.com,mywebsearch.com|
search hijackers|Search hijackers||search protect,safefinder,search encrypt,trovi,delta search,istartsurf,searchnu|trovi.com,delta-search.com,babylon.com,istartsurf.com,searchnu.com,hao123.com,safefinder.com,searchencrypt.com,conduit.com|
my clean pc|MyCleanPC||mycleanpc|mycleanpc.com|
restoro|Restoro / Reimage||restoro,reimage repair|restoro.com,reimageplus.com,reimagepc.com|
pc optimizer pro|PC Optimizer Pro||pc optimizer pro|pcoptimizerpro.com|
driver support|Driver Support / DriverDoc||driver support,driverdoc,driver doctor|driversupport.com,driverdoc.com|
systweak|Systweak||systweak|systweak.com|
slimware|SlimWare / DriverUpdate||slimware,driverupdate|slimware.com|
#spy
ardamax|Ardamax Keylogger||ardamax|ardamax.com|
refog|Refog Keylogger|refog|refog|refog.com|
spyrix|Spyrix|spyrix|spyrix|spyrix.com|
kidlogger|KidLogger|kidlogger|kidlogger|kidlogger.net|
hoverwatch|Hoverwatch|hoverwatch|hoverwatch|hoverwatch.com|
spytech|Spytech SpyAgent|spyagent,realtime-spy|spytech,realtime-spy|spytech-web.com|
revealer keylogger|Revealer Keylogger||revealer keylogger|logixoft.com|
mspy|mSpy||mspy|mspy.com|
flexispy|FlexiSPY||flexispy|flexispy.com|
#crypto
binance|Binance|binance|binance|binance.com,binance.us,binance.me,binance.org,binance.info,binance.cc,binance.vision,binancezh.com|binance
coinbase|Coinbase|coinbase|coinbase|coinbase.com,coinbase.cloud|coinbase
kraken|Kraken|||kraken.com,payward.com|
bybit|Bybit|bybit|bybit|bybit.com,bybit.eu,bybitglobal.com|bybit
okx|OKX|okx|okx|okx.com,okex.com,okx.us|okx
kucoin|KuCoin|kucoin|kucoin|kucoin.com|kucoin
gate|Gate.io|gateio|gate.io|gate.io|gate.io
bitget|Bitget|bitget|bitget|bitget.com|bitget
htx|HTX / Huobi|huobi|huobi|htx.com,huobi.com|huobi
mexc|MEXC|mexc|mexc|mexc.com,mexc.co|mexc
crypto.com|Crypto.com|||crypto.com|crypto.com
gemini|Gemini Exchange||gemini exchange|gemini.com|
bitstamp|Bitstamp||bitstamp|bitstamp.net|
bitfinex|Bitfinex||bitfinex|bitfinex.com|
bitmart|BitMart||bitmart|bitmart.com|
bitmex|BitMEX||bitmex|bitmex.com|
lbank|LBank||lbank|lbank.com|
phemex|Phemex||phemex|phemex.com|
coinw|CoinW||coinw|coinw.com,coinw.co|
kcex|KCEX||kcex|kcex.com|
bingx|BingX||bingx|bingx.com|
deribit|Deribit||deribit|deribit.com|
whitebit|WhiteBIT||whitebit|whitebit.com|
poloniex|Poloniex||poloniex|poloniex.com|
bitpanda|Bitpanda||bitpanda|bitpanda.com|
bitvavo|Bitvavo||bitvavo|bitvavo.com|
upbit|Upbit||upbit|upbit.com|
bithumb|Bithumb||bithumb|bithumb.com|
wazirx|WazirX||wazirx|wazirx.com|
coindcx|CoinDCX||coindcx|coindcx.com|
uphold|Uphold||uphold|uphold.com|
paxful|Paxful||paxful|paxful.com|
swan bitcoin|Swan Bitcoin||swan bitcoin|swanbitcoin.com|
strike|Strike||strike bitcoin|strike.me|
bitcoin atms|Bitcoin ATM companies||bitcoin depot,athena bitcoin,coinhub,bitstop,coincloud,bitaccess|bitcoindepot.com,coinflip.tech,athenabitcoin.com,coinhubatm.com,coinhub.net,bitstop.co,coincloud.com,bitaccess.com,bitcoinofamerica.org,localcoin.com,byterbit.com,cryptodispensers.com|
pump.fun|pump.fun||pump.fun|pump.fun,pumpfun.com,letsbonk.fun,four.meme,moonshot.com,pumpportal.fun|pump.fun
uniswap|Uniswap||uniswap|uniswap.org,app.uniswap.org|uniswap
pancakeswap|PancakeSwap||pancakeswap|pancakeswap.finance|pancakeswap
raydium|Raydium / Jupiter||raydium|raydium.io,jup.ag,orca.so,meteora.ag|
dex tools|Crypto chart and trading tools||dexscreener,dextools|dexscreener.com,dextools.io,birdeye.so,bullx.io,gmgn.ai,photon-sol.tinyastro.io,axiom.trade,defined.fi|
defi|DeFi apps||compound finance,curve finance|1inch.io,sushi.com,curve.fi,balancer.fi,aave.com,compound.finance,lido.fi,dydx.exchange,hyperliquid.xyz,gmx.io,jito.network|
nft markets|NFT marketplaces||opensea,magic eden|opensea.io,blur.io,magiceden.io,rarible.com,looksrare.org|opensea
instant swaps|Instant crypto swap sites||changelly,changenow,simpleswap,fixedfloat|changelly.com,changenow.io,simpleswap.io,fixedfloat.com,stealthex.io,sideshift.ai|
crypto buy|Crypto purchase services||moonpay,transak,banxa,bitpay|moonpay.com,transak.com,banxa.com,bitpay.com,ramp.network,coinpayments.net|
metamask|MetaMask||metamask|metamask.io|metamask
phantom wallet|Phantom Wallet||phantom wallet|phantom.app|phantom wallet
trust wallet|Trust Wallet||trust wallet|trustwallet.com|trust wallet
exodus|Exodus|exodus|exodus movement|exodus.com|exodus
ledger|Ledger Live|ledger live,ledgerlive|ledger live,ledger sas|ledger.com|ledger live
trezor|Trezor|trezor suite,trezor-suite|trezor|trezor.io|trezor
electrum|Electrum|electrum|electrum|electrum.org|electrum
atomic wallet|Atomic Wallet|atomic wallet,atomicwallet|atomic wallet|atomicwallet.io|atomic wallet
guarda|Guarda|guarda|guarda|guarda.com|guarda
coinomi|Coinomi|coinomi|coinomi|coinomi.com|coinomi
wasabi wallet|Wasabi Wallet|wasabiwallet|wasabi wallet|wasabiwallet.io|
bitcoin core|Bitcoin Core|bitcoin-qt,bitcoind,bitcoin-wallet|bitcoin core|bitcoincore.org|bitcoin core
monero|Monero|monero-wallet-gui,monerod|monero|getmonero.org|monero
other wallets|Other crypto wallets|daedalus,mymonero,yoroi|myetherwallet,mycrypto,blockchain wallet|myetherwallet.com,mycrypto.com,blockchain.com,rabby.io,rainbow.me,safe.global,argent.xyz,zerion.io|
crypto miners|Crypto mining|xmrig,nicehash,nicehashminer,phoenixminer,t-rex,lolminer,nbminer,gminer,teamredminer,ethminer,cgminer,bfgminer,cpuminer,minergate,minergate-cli,honeyminer,xmr-stak,ccminer,srbminer-multi,kawpowminer,bzminer,wildrig,cryptotab|xmrig,nicehash,minergate,honeyminer,cryptotab,cgminer|nicehash.com,minergate.com,honeyminer.com,genesis-mining.com,bitdeer.com,f2pool.com,antpool.com,viabtc.com,braiins.com,cryptotab.com|nicehash
#ssh
putty|PuTTY|putty,puttygen,plink,pscp,psftp,pageant,puttytel,kitty,kitty_portable|putty|putty.org,putty.nl|putty
mobaxterm|MobaXterm|mobaxterm,mobaxterm_personal,mobaxterm_professional|mobaxterm,mobatek|mobaxterm.mobatek.net,mobatek.net|mobaxterm
securecrt|SecureCRT|securecrt,securefx|securecrt,securefx,vandyke|vandyke.com|securecrt
xshell|Xshell|xshell,xftp,xmanager|xshell,netsarang|netsarang.com,xshell.com|xshell
termius|Termius|termius|termius|termius.com|termius
bitvise|Bitvise SSH Client|bvssh,bitvise|bitvise|bitvise.com|bitvise
winscp|WinSCP|winscp|winscp|winscp.net|winscp
mremoteng|mRemoteNG|mremoteng|mremoteng|mremoteng.org|mremoteng
tabby|Tabby Terminal|tabby||tabby.sh|tabby
tera term|Tera Term|ttermpro,ttpmacro|tera term|ttssh2.osdn.jp,teratermproject.github.io|tera term
zoc|ZOC Terminal|zoc,zoc7,zoc8|zoc terminal|emtec.com|
royal ts|Royal TS|royalts|royal ts|royalapps.com|
smartty|SmarTTY|smartty|smartty||
""";

    /// <summary>
    /// Category, Product and every array entry are trimmed and lowercased by Parse, and the arrays
    /// have empty items removed. Pretty keeps the table's casing. Any array can be empty when its
    /// column is blank or missing.
    /// </summary>
    internal sealed record Tool(string Category, string Product, string Pretty, string[] Procs, string[] Publishers, string[] Domains, string[] Store);

    /// <summary>
    /// _all is built on the first read of All and never rebuilt afterwards.
    /// </summary>
    private static List<Tool>? _all;
    /// <summary>
    /// The three indexes are built together by Index. A null _byProc means none of them exists yet.
    /// </summary>
    private static Dictionary<string, Tool>? _byProc;
    private static Dictionary<string, Tool>? _byProduct;
    private static Dictionary<string, Tool>? _byKeyword;
    /// <summary>
    /// Gate guards both the list and the indexes. Index reads All while already holding Gate; this
    /// works because a C# lock is re-entrant for the same thread.
    /// </summary>
    private static readonly object Gate = new();

    public static IReadOnlyList<Tool> All
    {
        get
        {
            // The first caller parses Data. Every later caller gets the same list instance back.
            lock (Gate)
                return _all ??= Parse(Data);
        }
    }

    internal static List<Tool> Parse(string data)
    {
        // L returns column i split on commas, with each item trimmed, lowercased and empties
        // dropped. A missing column yields an empty array. For example, "a|A|x, Y||" splits into
        // five columns, giving Procs {"x","y"} and empty Publishers and Domains. Store is also
        // empty because there is no column at index 5.
        static string[] L(string[] g, int i) =>
            g.Length <= i ? Array.Empty<string>()
                          : g[i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Select(x => x.ToLowerInvariant()).ToArray();

        var list = new List<Tool>();
        // Lines that come before any '#' header are put in the remote category.
        var category = Remote;
        // Null input is treated as empty text and yields an empty list. Splitting only on '\n' is
        // enough because the Trim below also removes a trailing '\r', so text with Windows line
        // endings parses the same.
        foreach (var raw in (data ?? "").Split('\n'))
        {
            var l = raw.Trim();
            // Blank lines are skipped, including the empty first line of the raw literal.
            if (l.Length == 0)
                continue;
            if (l[0] == '#')
            {
                // The header text after '#' becomes the category for all following rows until the
                // next header. For example, "# Crypto " becomes "crypto".
                category = l.Substring(1).Trim().ToLowerInvariant();
                continue;
            }
            var c = l.Split('|');
            // A row needs at least a product and a display name. Rows without any pipe are dropped
            // silently, and the later columns are optional.
            if (c.Length < 2)
                continue;
            // The product key is lowercased so the dictionary lookups match it, while the display
            // name keeps its casing for messages.
            list.Add(new Tool(category, c[0].Trim().ToLowerInvariant(), c[1].Trim(), L(c, 2), L(c, 3), L(c, 4), L(c, 5)));
        }
        return list;
    }

    /// <summary>
    /// Only remote, crypto and ssh follow config switches. Browser, pup and any unrecognised header
    /// also fall into the default arm, so they are always active.
    /// </summary>
    public static bool Enabled(AppConfig cfg, string category) => category switch
    {
        Remote => cfg.BlockRemote,
        Crypto => cfg.BlockCrypto,
        Ssh => cfg.BlockSsh,
        _ => true, // spyware is always on
    };

    /// <summary>
    /// The filter is lazy, so it reads the config flags again each time the result is enumerated.
    /// Tools come out in catalogue order.
    /// </summary>
    public static IEnumerable<Tool> Active(AppConfig cfg) => All.Where(t => Enabled(cfg, t.Category));

    /// <summary>
    /// Adds the active tools' names to the config's block lists, skipping
    /// names already there (process names compared without .exe).
    /// </summary>
    public static void ApplyTo(AppConfig cfg)
    {
        // Null lists are replaced with empty ones so the Add calls below can run, and the config
        // always leaves with all four lists present.
        cfg.BlockedProcessNames       ??= new();
        cfg.BlockedPublisherKeywords  ??= new();
        cfg.BlockedDownloadDomains    ??= new();
        cfg.PupKeywords               ??= new();

        // The sets start from what the config already holds, so running ApplyTo again adds nothing
        // new. Process names are seeded in Norm form, so an existing "x.exe" stops "x" from being
        // added. All comparisons ignore case.
        var procs   = new HashSet<string>(cfg.BlockedProcessNames.Select(Norm), StringComparer.OrdinalIgnoreCase);
        var pubs    = new HashSet<string>(cfg.BlockedPublisherKeywords.Select(x => x.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        var domains = new HashSet<string>(cfg.BlockedDownloadDomains.Select(x => x.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        var pups    = new HashSet<string>(cfg.PupKeywords.Select(x => x.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

        foreach (var t in Active(cfg))
        {
            // PUP tools skip the process and publisher lists through continue, but they are not
            // skipped by the domain pass below.
            if (t.Category == Pup)
            {
                foreach (var m in t.Publishers) if (pups.Add(m)) cfg.PupKeywords.Add(m);
                continue;
            }
            // The catalogue spelling is what gets stored, while the Norm form is used only for
            // de-duplication. Add returns false for a name that is already present, so a name
            // shared by two tools is appended once.
            foreach (var p in t.Procs) if (procs.Add(Norm(p))) cfg.BlockedProcessNames.Add(p);
            foreach (var p in t.Publishers) if (pubs.Add(p)) cfg.BlockedPublisherKeywords.Add(p);
            // junk-browser names also go to the PUP keywords
            if (t.Category == Browser)
                foreach (var p in t.Publishers) if (pups.Add(p)) cfg.PupKeywords.Add(p);
        }
        // Domains are added in a second pass, so they are appended after all the names, and PUP
        // domains are included.
        foreach (var t in Active(cfg))
            foreach (var d in t.Domains)
                if (domains.Add(d)) cfg.BlockedDownloadDomains.Add(d);

        // When BlockRemote is false, Active already omits remote tools, so nothing remote was
        // added above. This step removes remote entries that were already in the lists, whether
        // from earlier runs or typed in by hand.
        if (!cfg.BlockRemote)
            DropRemote(cfg);
    }

    /// <summary>
    /// Removes every remote-control name from the process, publisher and
    /// download-host block lists.
    /// </summary>
    internal static void DropRemote(AppConfig cfg)
    {
        // A keyword counts as remote when Find resolves it to a remote tool, whether as a keyword,
        // a product or a process name, or when RemoteTools.IsRemoteKeyword accepts it.
        bool RemoteWord(string w) => Find(w)?.Category == Remote || RemoteTools.IsRemoteKeyword(w);
        // A process name is removed when the catalogue maps it, with or without .exe, to a remote
        // product, or when RemoteTools.VendorOf returns non-null. A null list is left untouched
        // because of ?..
        cfg.BlockedProcessNames?.RemoveAll(n => ProductCategory(ProductOfProcess(n)) == Remote || RemoteTools.VendorOf(n) != null);
        cfg.BlockedPublisherKeywords?.RemoveAll(RemoteWord);
        // Hosts are matched by suffix through ToolOfDomain, so subdomains of a listed remote host
        // are dropped too.
        cfg.BlockedDownloadDomains?.RemoveAll(d => ToolOfDomain(d)?.Category == Remote || RemoteTools.ProductOfDomain(d) != null);
    }

    /// <summary>
    /// A null product returns null directly instead of being passed to Find.
    /// </summary>
    private static string? ProductCategory(string? product) => product == null ? null : Find(product)?.Category;

    private static string Norm(string s)
    {
        // Null becomes "". The value is trimmed and lowercased before the check, so " Tool.EXE "
        // becomes "tool". Only one trailing .exe is removed.
        s = (s ?? "").Trim().ToLowerInvariant();
        return s.EndsWith(".exe") ? s[..^4] : s;
    }

    private static void Index()
    {
        lock (Gate)
        {
            // _byProc is assigned only after all three dictionaries are complete, and only while
            // Gate is held. Non-null therefore means every index is ready.
            if (_byProc != null)
                return;
            var procs = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase);
            var products = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase);
            var keywords = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in All)
            {
                // TryAdd keeps the first tool in catalogue order when a key repeats, and later
                // duplicates are ignored without error.
                products.TryAdd(t.Product, t);
                foreach (var p in t.Procs)
                    procs.TryAdd(Norm(p), t);
                foreach (var k in t.Publishers)
                    keywords.TryAdd(k, t);
            }
            _byProc = procs;
            _byProduct = products;
            _byKeyword = keywords;
        }
    }

    /// <summary>Product name for a process file name, e.g. "AnyDesk.exe" or "AnyDesk" -> "anydesk".</summary>
    public static string? ProductOfProcess(string name)
    {
        // The indexes are built on demand before the lookup. The method returns the lowercase
        // product key, not the display name, and null when the name is unknown.
        Index();
        return _byProc!.TryGetValue(Norm(name), out var t) ? t.Product : null;
    }

    /// <summary>Catalogue tool for a publisher keyword, a product or a process name.</summary>
    public static Tool? Find(string? token)
    {
        // A null or blank token returns null without building the indexes.
        if (string.IsNullOrWhiteSpace(token))
            return null;
        Index();
        var key = token.Trim().ToLowerInvariant();
        // The lookup order is publisher keyword, then product, then process name. A token that is
        // a keyword of one tool and a process of another resolves to the keyword's tool.
        // "tool.exe" can only hit at the third step, where Norm strips the extension.
        return _byKeyword!.TryGetValue(key, out var t) ? t
          : _byProduct!.TryGetValue(key, out t) ? t
          : _byProc!.TryGetValue(Norm(key), out t) ? t : null;
    }

    /// <summary>Category of a blocked name, read from the catalogue.</summary>
    public static string? CategoryOf(string? token) => Find(token)?.Category;

    /// <summary>Product for a download host, subdomains included: remotedesktop.google.com -> chrome remote desktop.</summary>
    public static string? ProductOfDomain(string? domain)
    {
        // The host is trimmed, lowercased and has any trailing dot removed, so "Example.COM."
        // compares as "example.com".
        var host = (domain ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (host.Length == 0)
            return null;
        // This is a linear scan that returns the first tool in catalogue order whose listed host
        // equals the input or is a dot-bounded suffix of it. "dl.example.com" matches
        // "example.com", but "badexample.com" does not.
        foreach (var t in All)
            foreach (var d in t.Domains)
                if (host == d || host.EndsWith("." + d, StringComparison.Ordinal))
                    return t.Product;
        return null;
    }

    /// <summary>Display name for a token, e.g. "Chrome Remote Desktop" rather than the raw process name.</summary>
    public static string? Pretty(string? token) => Find(token)?.Pretty;

    /// <summary>
    /// Hostnames a download page may use: the host itself and, for a
    /// registrable domain (one dot, or two ending in .co.uk), the host with
    /// each of the common subdomain prefixes, so www.anydesk.com matches
    /// anydesk.com.
    /// </summary>
    public static IEnumerable<string> HostVariants(string domain)
    {
        // This is an iterator, so the normalisation and checks run only when the caller enumerates
        // the result, not at call time.
        var host = (domain ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        // Input containing a space or a slash, such as a URL or a path, yields nothing at all.
        if (host.Length == 0 || host.Contains(' ') || host.Contains('/'))
            yield break;
        // The normalised host itself is always produced first.
        yield return host;
        // Prefixes are added only for exactly one dot, or for two dots ending in .co.uk.
        // "example.com" and "example.co.uk" each yield themselves plus eleven prefixed forms.
        // "a.example.com" yields only itself.
        if (host.Count(c => c == '.') != 1 && !(host.Count(c => c == '.') == 2 && host.EndsWith(".co.uk")))
            yield break;
        foreach (var p in Prefixes)
            yield return p + "." + host;
    }

    /// <summary>
    /// These eleven prefixes are produced in this order after the bare host.
    /// </summary>
    private static readonly string[] Prefixes = { "www", "download", "downloads", "dl", "get", "app", "my", "login", "secure", "support", "web" };

    /// <summary>True when the user has already okayed this product or any of its names.</summary>
    public static bool IsAllowed(Tool t, HashSet<string> ignores)
    {
        // With no ignore entries, no tool can count as allowed.
        if (ignores == null || ignores.Count == 0)
            return false;
        // The product is checked first, then each publisher keyword, then each process in Norm
        // form. The first match returns true.
        if (IgnoreStore.IsIgnored(ignores, t.Product))
            return true;
        foreach (var p in t.Publishers)
            if (IgnoreStore.IsIgnored(ignores, p))
                return true;
        foreach (var p in t.Procs)
            if (IgnoreStore.IsIgnored(ignores, Norm(p)))
                return true;
        return false;
    }

    internal static Tool? ToolOfDomain(string? domain)
    {
        var host = (domain ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        if (host.Length == 0)
            return null;
        foreach (var t in All)
            foreach (var d in t.Domains)
                if (host == d || host.EndsWith("." + d, StringComparison.Ordinal))
                    return t;
        return null;
    }

    /// <summary>
    /// The config's blocked download hosts, normalised and deduplicated in
    /// list order, minus any host, site or owning product the user has
    /// chosen to ignore.
    /// </summary>
    public static List<string> BlockedDomains(AppConfig cfg, HashSet<string> ignores)
    {
        // Output order follows the config list, keeping only the first copy of each host.
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null list is treated as empty, and null entries become "" and are skipped.
        foreach (var d in cfg.BlockedDownloadDomains ?? new())
        {
            // "Example.COM." and "example.com" normalise to the same host, so the second one is
            // dropped by seen.
            var h = (d ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            if (h.Length > 0 && seen.Add(h))
            {
                // ignored -> the visit is allowed, so no notification
                if (!IgnoreStore.IsIgnored(ignores, h)
                    && !ignores.Contains(AllowedSites.Token(h)))
                {
                    // The owning catalogue tool is found by suffix match. If the user allowed that
                    // tool, its hosts are left out. Hosts not in the catalogue are kept unless a
                    // later check removes them.
                    var owner = ToolOfDomain(h);
                    if (owner == null || !IsAllowed(owner, ignores))
                    {
                        // The last filter drops the host when RemoteTools maps it to a product
                        // that the ignore set contains.
                        var rProduct = RemoteTools.ProductOfDomain(h);
                        if (rProduct == null || !IgnoreStore.IsIgnored(ignores, rProduct))
                            result.Add(h);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Store terms that point at a blocked tool of an active category:
    /// the catalogue's store terms and longer display names plus any
    /// explicit user terms, minus tools the user chose to "Ignore".
    /// </summary>
    public static List<string> StoreProductTerms(AppConfig cfg, HashSet<string> ignores)
    {
        // The case-insensitive set merges a catalogue term and a user term that differ only in
        // casing.
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Active(cfg))
        {
            // A tool with no store terms is skipped entirely, so even a long display name is not
            // added for it. PUP tools and allowed tools are skipped too.
            if (t.Category == Pup || t.Store.Length == 0 || IsAllowed(t, ignores))
                continue;
            // For example, a three-letter store term is dropped while a four-letter one is kept.
            foreach (var s in t.Store)
                if (s.Length >= 4) // short terms are skipped
                    terms.Add(s);
            // Display names of seven or more characters are added lowercased. Shorter names rely
            // on the store terms alone.
            if (t.Pretty.Length >= 7)
                terms.Add(t.Pretty.ToLowerInvariant());
        }
        foreach (var t in cfg.StoreBlockTerms ?? new())
        {
            // the user typed these, so the 4-letter floor above doesn't
            // apply: a "wow" or "eos" ban is exactly what they asked for.
            if (!string.IsNullOrWhiteSpace(t))
                terms.Add(t.Trim().ToLowerInvariant());
        }
        // longest first so the summary names the most specific one that hit
        return terms.OrderByDescending(s => s.Length).ToList();
    }

    /// <summary>
    /// Group words for a Microsoft Store search, so a tool is found
    /// whatever it is called: "remote desktop" returns remote-control apps.
    /// Only the groups whose blocking is on are included.
    /// </summary>
    public static List<string> StoreSearchPhrases(AppConfig cfg)
    {
        // Phrases come in a fixed order: remote, then crypto, then ssh. Spy, browser and pup add
        // none, and with every switch off the list is empty. All are lowercase so ContainsWord can
        // find them in lowercased lines.
        var list = new List<string>();
        if (cfg.BlockRemote)
            list.AddRange(new[] { "remote access", "remote control", "remote support", "remote desktop", "vnc" });
        if (cfg.BlockCrypto)
            list.AddRange(new[] { ToolCatalog.Crypto, "cryptocurrency", "crypto wallet", "bitcoin", "ethereum", "dogecoin", "solana", "blockchain wallet", "crypto exchange", "btc" });
        if (cfg.BlockSsh)
            list.AddRange(new[] { Ssh, "ssh client", "telnet", "sftp", "putty" });
        return list;
    }

    /// <summary>
    /// The product term, or for a typed search also a group phrase, that a
    /// store listing line contains as a whole word; null when none does or
    /// the line is too long.
    /// </summary>
    public static string? StoreHit(string? line, bool typed, IReadOnlyList<string> products, IReadOnlyList<string> phrases)
    {
        // A null or blank line never matches.
        if (string.IsNullOrWhiteSpace(line))
            return null;
        var h = line.Trim().ToLowerInvariant();
        // Length is measured after trimming. A 150-character listing line returns null, while the
        // same line from a typed search is still checked.
        if (h.Length > (typed ? 200 : 140))
            return null;
        // Products are tried in the order given. With StoreProductTerms' longest-first order, a
        // line "abcd pro 2" checked against "abcd pro" and "abcd" returns "abcd pro".
        foreach (var t in products)
            if (ContainsWord(h, t))
                return t;
        // Group phrases are tried only for typed searches, and only after no product term matched.
        if (typed)
            foreach (var p in phrases)
                if (ContainsWord(h, p))
                    return p;
        return null;
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so callers must pass both strings lowercased,
    /// as StoreHit does.
    /// </summary>
    private static bool ContainsWord(string haystack, string word)
    {
        // After a failed boundary check the search resumes one character later. For "cryptotab
        // crypto" and "crypto", the hit at 0 fails because 't' follows it. The hit at 10 has a
        // space before it and the end after it, so it returns true.
        for (var i = 0; (i = haystack.IndexOf(word, i, StringComparison.Ordinal)) >= 0; i++)
        {
            // Any character that is not a letter or digit counts as a boundary, so "x-ssh"
            // contains the word "ssh".
            var before = i == 0 || !char.IsLetterOrDigit(haystack[i - 1]);
            var j = i + word.Length;
            // A match that reaches the end of the text counts as bounded on the right.
            var after = j >= haystack.Length || !char.IsLetterOrDigit(haystack[j]);
            if (before && after)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Substrings a package family name is checked against: the active
    /// tools' store terms with separators stripped, at least five
    /// characters long, minus anything the user chose to "Ignore".
    /// </summary>
    public static List<string> PackageTokens(AppConfig cfg, HashSet<string> ignores)
    {
        // Tokens from different tools that flatten to the same string are kept once.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Active(cfg))
        {
            // Unlike StoreProductTerms, this uses neither display names nor the user's
            // StoreBlockTerms, and it has no four-letter floor. The flattened length decides
            // instead.
            if (t.Category == Pup || IsAllowed(t, ignores))
                continue;
            foreach (var s in t.Store)
            {
                // Non-alphanumerics are stripped, so "ab-cd ef" becomes "abcdef" and is kept. "ab
                // cd" flattens to four characters and is dropped.
                var flat = new string(s.Where(char.IsLetterOrDigit).ToArray());
                if (flat.Length >= 5)
                    set.Add(flat);
            }
        }
        // The order comes from the HashSet and is not specified.
        return set.ToList();
    }

    /// <summary>
    /// True when a package's name, with separators stripped, contains one
    /// of the tokens. Microsoft and Windows packages only match when they
    /// are Quick Assist.
    /// </summary>
    public static bool PackageMatches(string? packageName, IEnumerable<string> tokens)
    {
        // The name is lowercased so it compares with the lowercase tokens, and a null or empty
        // name never matches.
        var n = (packageName ?? "").ToLowerInvariant();
        if (n.Length == 0)
            return false;
        // Names starting with microsoft., windows. or microsoftwindows. match only through the
        // "quickassist" substring. The token list is never consulted for them.
        if (n.StartsWith("microsoft.") || n.StartsWith("windows.") || n.StartsWith("microsoftwindows."))
            return n.Contains("quickassist");
        // Flattening "Vendor.Remote-Tool_8wek" gives "vendorremotetool8wek". The ordinal Contains
        // then requires lowercase tokens, which PackageTokens produces.
        var flat = new string(n.Where(char.IsLetterOrDigit).ToArray());
        return tokens.Any(t => flat.Contains(t, StringComparison.Ordinal));
    }

    /// <summary>
    /// This is true for crypto, ssh and spy, and false for remote, browser, pup and any
    /// unrecognised category.
    /// </summary>
    public static bool IsOtherBlocked(string category) => category == Crypto || category == Ssh || category == Spy;

    /// <summary>What the group is called in messages.</summary>
    public static string Noun(string category) => category switch
    {
        Crypto => Crypto,
        Ssh => "SSH / terminal",
        Spy => "spying",
        _ => "remote-control",
    };

    /// <summary>What the user is told about an installed program of this category.</summary>
    public static string InstalledText(string category) => category switch
    {
        ToolCatalog.Crypto => "A crypto program. Scammers send people to apps like this to turn their savings into coins, and the money almost never comes back. If someone told you to install it, hang up. On Spot Scam Check Pro will keep it from running.",
        Ssh => "A tool that types commands on another computer. Attackers use programs like this to take over machines. If someone told you to install it, hang up. On Spot Scam Check Pro will keep it from running.",
        Spy => "A spying program that records what is typed on this computer. Nobody should install one without you asking. On Spot Scam Check Pro will keep it from running.",
        _ => "A remote-control program. If someone on the phone asked you to install it, it's a scam — hang up. On Spot Scam Check Pro will keep it from running.",
    };

    /// <summary>What is shown for a flagged program, depending on whether it is allowed or blocked.</summary>
    public static string FlaggedText(string category, bool allowed) => category switch
    {
        ToolCatalog.Crypto => allowed
            ? "Allowed on this computer. Only use crypto with companies you chose yourself, never because someone called or messaged you."
            : "Scammers push people into crypto sites and apps, and the money almost never comes back. It's blocked from running. If you use crypto yourself, turn off “Crypto sites and programs” under New-app checks on the Protection tab.",
        Ssh => allowed
            ? "Allowed on this computer. Only use it for work you know about."
            : "Tools like this type commands on another computer, and attackers use them to take over machines. It's blocked from running. If you use it for work, turn off “SSH and terminal tools” under New-app checks on the Protection tab.",
        Spy => allowed
            ? "Allowed on this computer. Programs like it record what is typed, so only keep it if you installed it yourself."
            : "A spying program that records what is typed. It's blocked from running.",
        _ => allowed
            ? "Allowed on this computer. Programs like it let someone control your computer, so only use it with people you know."
            : "Scammers use programs like this to take over computers. It's blocked from running.",
    };

    /// <summary>Label for a program of the given category.</summary>
    public static string CategoryLabel(string category) => category switch
    {
        Crypto => "Crypto program",
        Ssh => "SSH / terminal program",
        Spy => "Spying program",
        Browser => "Unwanted web browser",
        _ => "Remote-control program",
    };
}
