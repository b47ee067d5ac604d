/// <summary>
/// Plain data holders with public fields that carry one network check from collection to display: a
/// summary line for each site, individual findings, the overall diagnosis, and a snapshot of local
/// network settings, all filled by the analysis code.
/// </summary>
public sealed class NetworkSiteSummary
{
 public string host;public string dns;public string ipv4;public string ipv6;public string windows;public long elapsedMs;
}
public sealed class NetworkFinding
{
 /// <summary>
 /// level is one of "info", "warning" or "error". repairable is set only for findings whose advice
 /// points to the restore action.
 /// </summary>
 public string id;public string level;public string title;public string detail;public string action;public bool repairable;
}
public sealed class NetworkDiagnosis
{
 /// <summary>
 /// complete is true when checkedSites equals requestedSites. level is "ok", "warning" or "error".
 /// </summary>
 public int checkedSites;public int requestedSites;public int reachableSites;public bool complete;public string level;public string title;
 public string advice;public bool vpnActive;public long elapsedMs;public string checkedAt;public NetworkFinding[] findings;public NetworkSiteSummary[] sites;
}
public sealed class NetworkEnvironment
{
 public bool proxyEnabled;public bool deadLocalProxy;public bool deadWinHttpProxy;public bool vpnCoreRunning;public bool ownFirewallActive;
 public bool ownAdapterActive;public int activeAdapters;public string[] proxyVariables;public string[] hostsOverrides;public string[] unavailable;
}
