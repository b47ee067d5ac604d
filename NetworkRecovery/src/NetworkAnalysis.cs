/*
 * Turns site connection evidence and a snapshot of local network settings into a diagnosis report.
 * EnvironmentState gathers proxy, WinHTTP, VPN process, adapter, firewall rule, proxy variable and
 * hosts file facts. When a probe throws, it records that probe's label instead of failing. Analyze
 * then combines those facts with the collected site results into ordered findings, an overall
 * level and site summaries. Analyze reads the environment's string arrays without null checks, so
 * it expects an environment built by EnvironmentState or one with those arrays set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

public static class NetworkAnalysis
{
 /// <summary>
 /// A TLS probe counts only when it exists and is verified.
 /// </summary>
 static bool Good(TlsEvidence value){return value!=null&&value.verified;}
 /// <summary>
 /// Any HTTP status from 200 to 599 counts, so a site answering 404 or 503 is reachable. Status 0
 /// with no verified TLS is not reachable.
 /// </summary>
 public static bool Reachable(SiteEvidence site){return Good(site.ipv4)||Good(site.ipv6)||(site.httpStatus>=200&&site.httpStatus<600);}
 /// <summary>
 /// Maps an untested probe to "not-tested", a verified one to "ok", and otherwise to its failure
 /// text, or "unknown" when none is given.
 /// </summary>
 static string State(TlsEvidence value){return value==null?"not-tested":value.verified?"ok":value.failure??"unknown";}
 public static NetworkDiagnosis Analyze(NetworkCollection collection,NetworkEnvironment environment)
 {
  // A null site list is treated as empty, so a report is still produced.
  SiteEvidence[] sites=collection.sites??new SiteEvidence[0];var findings=new List<NetworkFinding>();
  // Findings keep the order in which the checks below call add.
  Action<string,string,string,string,string,bool> add=delegate(string id,string severity,string title,string detail,string action,bool repairable){findings.Add(new NetworkFinding{id=id,level=severity,title=title,detail=detail,action=action,repairable=repairable});};
  // Completeness compares counts only. For example, 4 results out of 5 requested makes complete
  // false and later adds the "incomplete" finding.
  int reachable=sites.Count(Reachable),dnsFailed=sites.Count(s=>!s.dnsOk);bool complete=sites.Length==collection.requestedSites;
  if(environment.deadLocalProxy)add("dead-local-proxy","error","Неработающий локальный прокси или PAC","Для включённого локального прокси или PAC подтверждён отказ подключения к порту.","«Восстановить доступ» повторно проверит порт и отключит только неработающую настройку с сохранением копии.",true);
  if(environment.deadWinHttpProxy)add("dead-winhttp-proxy","error","Системный прокси WinHTTP недоступен","В конфигурации WinHTTP указаны подтверждённо закрытые локальные порты.","«Восстановить доступ» проверит состояние повторно и отключит неработающий локальный прокси.",true);
  // While the VPN core runs, this block may be deliberate protection, so the finding is only info
  // and not repairable. Without the VPN core it is an error and can be repaired.
  if(environment.ownFirewallActive)add("dorretix-firewall",environment.vpnCoreRunning?"info":"error","Включена блокировка DorreTix",environment.vpnCoreRunning?"При активном VPN это может быть выбранная защита при обрыве.":"VPN-ядро не найдено, но собственное правило DorreTix блокирует исходящие соединения.",environment.vpnCoreRunning?"Сначала отключите VPN и повторите проверку.":"«Восстановить доступ» отключит только подтверждённое правило блокировки DorreTix.",!environment.vpnCoreRunning);
  if(environment.ownAdapterActive&&!environment.vpnCoreRunning)add("dorretix-adapter","warning","Остался активный адаптер DorreTix","Найден собственный TUN-адаптер, работающего VPN-ядра не обнаружено.","Восстановление проверит и отключит только оставшийся адаптер Paranoia Guard.",true);
  // Raised only when nothing was reachable either, so sites that answered suppress this error.
  if(environment.activeAdapters==0&&reachable==0)add("no-adapter","error","Не найден активный сетевой интерфейс","Windows не показывает активное сетевое подключение, кроме loopback.","Проверьте кабель, Wi-Fi и состояние сетевого адаптера в Windows.",false);
  // This is an error only when every site failed DNS and at least one site exists. With 1 failure
  // out of 3, it is a warning that lists that host.
  if(dnsFailed>0)add("dns",dnsFailed==sites.Length&&sites.Length>0?"error":"warning","Не все домены разрешаются через DNS",string.Join(", ",sites.Where(s=>!s.dnsOk).Select(s=>s.host).ToArray()),"Восстановление очищает DNS-кеш. Если сбой останется, проверьте доступность настроенного DNS и сравните с другой сетью.",true);

  foreach(SiteEvidence site in sites)
  {
   string prefix=site.host+": ";
   // Status 429 gets its own advice because a network reset does not lift a rate limit.
   if(site.httpStatus>=400)add("http-"+site.host,"warning",prefix+"сайт вернул HTTP "+site.httpStatus,"HTTPS-соединение установлено, но сайт отклонил запрос или сообщил об ошибке.",site.httpStatus==429?"Сократите повторные запросы и повторите позже. Сетевой сброс не снимает ограничение сайта.":"Проверьте сайт в браузере. Этот ответ не означает обрыв всей сети.",false);
   // Fires only when IPv6 was actually tested and failed while IPv4 verified. An untested IPv6
   // probe adds nothing.
   if(Good(site.ipv4)&&site.ipv6!=null&&!site.ipv6.verified)add("ipv6-"+site.host,"warning",prefix+"IPv6 не прошёл проверку","IPv4 подтвердил TLS, IPv6 — нет. Это может объяснять разницу между приложениями.","Проверьте IPv6 у роутера или провайдера. Утилита не отключает IPv6 автоматически.",false);
   // Status 0 here means the request through Windows settings got no HTTP response even though
   // direct TLS succeeded.
   if((Good(site.ipv4)||Good(site.ipv6))&&site.httpStatus==0)add("proxy-path-"+site.host,"warning",prefix+"прямой TLS работает, путь Windows — нет","Соединение без HTTP-прокси подтвердило сертификат; запрос с настройками Windows не получил HTTP-ответ.","Проверьте ручной прокси, PAC и настройки прокси приложения. Работающий или внешний прокси автоматически не отключается.",false);
   TlsEvidence[] checks=new TlsEvidence[]{site.ipv4,site.ipv6};
   // Interception is checked first and the certificate check is an else branch. A site showing
   // both failures gets only the interception finding.
   if(checks.Any(t=>t!=null&&t.failure=="intercepted"))add("tls-intercepted-"+site.host,"error",prefix+"получен незашифрованный ответ вместо TLS","В ответ на TLS получен HTTP или HTML. Источник подмены этой проверкой не установлен.","Сравните в другой сети; проверьте фильтрацию HTTPS и прокси. Не отключайте проверку сертификатов.",false);
   else if(checks.Any(t=>t!=null&&t.failure=="certificate"))add("certificate-"+site.host,"error",prefix+"сертификат не прошёл проверку","Цепочка доверия, имя или срок сертификата не подтверждены.","Проверьте дату и время ПК, затем сертификат сайта и фильтрацию HTTPS. Защита TLS остаётся включённой.",false);
   // Skipped when DNS failed, because the dns finding already covers that host. The advice depends
   // on whether any other site was reachable.
   if(!Reachable(site)&&site.dnsOk)add("site-unreachable-"+site.host,"warning",prefix+"доступ не подтверждён","DNS ответил, но проверяемый TLS и HTTP через Windows не подтвердили доступ.",reachable>0?"Другие сайты доступны. Проверьте этот адрес, маршрут и ограничения сети отдельно.":"Сравните результат без VPN и в другой сети; один тайм-аут не определяет виновника.",false);
  }
  if(environment.hostsOverrides.Length>0)add("hosts","warning","Есть записи hosts для проверяемых сайтов",string.Join(", ",environment.hostsOverrides),"Проверьте, нужны ли эти записи. Файл hosts автоматически не переписывается.",false);
  if(environment.proxyVariables.Length>0)add("proxy-environment","info","Заданы переменные окружения прокси",string.Join(", ",environment.proxyVariables),"Некоторые приложения читают их отдельно от прокси Windows. Значения и пароли в сводку не выводятся.",false);
  if(environment.unavailable.Length>0)add("unavailable","warning","Часть системных проверок недоступна",string.Join(", ",environment.unavailable),"Для полного чтения сведений используйте запуск приложения от администратора и повторите проверку.",false);
  if(!complete)add("incomplete","warning","Часть проверок не завершилась в срок","Получены результаты "+sites.Length+" из "+collection.requestedSites+" сайтов.","Незавершённые проверки не считаются успешными. Повторите проверку после восстановления сети.",false);
  // Example: 3 sites with 2 reachable and one HTTP 503 warning gives "warning". No reachable sites
  // gives "error", but an empty site list overrides that to "warning".
  string level=reachable==0?"error":findings.Any(f=>f.level=="error"||f.level=="warning")?"warning":"ok";if(sites.Length==0)level="warning";
  // The title follows the same precedence as the level. checkedAt is local time in round-trip
  // format with its offset.
  return new NetworkDiagnosis{checkedSites=sites.Length,requestedSites=collection.requestedSites,reachableSites=reachable,complete=complete,level=level,title=sites.Length==0?"Недостаточно результатов":reachable==0?"Доступ к проверяемым сайтам не подтверждён":(level=="ok"?"Проверяемые сайты отвечают по HTTPS":"Сеть доступна частично или найдены проблемы"),advice=environment.vpnCoreRunning?"Проверка выполнена при работающем VPN-ядре. TUN может влиять и на прямые соединения; для сравнения запустите проверку после отключения VPN.":"Успех проверки относится к указанным сайтам и времени проверки. Игровую сессию и все приложения он не подтверждает.",vpnActive=environment.vpnCoreRunning,elapsedMs=collection.elapsedMs,checkedAt=DateTimeOffset.Now.ToString("o"),findings=findings.ToArray(),sites=sites.Select(s=>new NetworkSiteSummary{host=s.host,dns=s.dnsOk?"ok":(s.dnsError??"failed"),ipv4=State(s.ipv4),ipv6=State(s.ipv6),windows=s.httpStatus>0?("HTTP "+s.httpStatus):(s.httpFailure??"failed"),elapsedMs=s.elapsedMs}).ToArray()};
 }
 public static NetworkEnvironment EnvironmentState(IEnumerable<string> hosts)
 {
  // Each probe below sits in its own try, so one failure only adds a label to unavailable.
  var env=new NetworkEnvironment();var unavailable=new List<string>();
  env.hostsOverrides=new string[0];
  // deadLocalProxy is true when PlanProxy, given the closed-port test, proposes a change.
  try{ParanoiaProxy.Snapshot proxy=ParanoiaProxy.Read();env.proxyEnabled=(proxy.Flags&2)!=0;env.deadLocalProxy=RecoveryService.PlanProxy(proxy,RecoveryService.IsClosed)!=null;}catch{unavailable.Add("WinINet");}
  // Endpoints must be non-null and all closed. An empty endpoint list also passes All.
  try{WinHttpRepair.Snapshot winhttp=WinHttpRepair.Read();var endpoints=RecoveryService.LocalEndpoints(winhttp.Server);env.deadWinHttpProxy=winhttp.AccessType==3&&endpoints!=null&&endpoints.All(RecoveryService.IsClosed);}catch{unavailable.Add("WinHTTP");}
  // Any running process under any core name sets the flag. A failure for each name can add the
  // same label repeatedly; Distinct at the end removes the repeats.
  foreach(string name in RecoveryService.CoreProcesses){try{Process[] list=Process.GetProcessesByName(name);if(list.Length>0)env.vpnCoreRunning=true;foreach(Process process in list)process.Dispose();}catch{unavailable.Add("VPN-процессы");}}
  try
  {
   foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
   {
    // Only adapters that are up and not loopback are counted.
    if(adapter.OperationalStatus==OperationalStatus.Up&&adapter.NetworkInterfaceType!=NetworkInterfaceType.Loopback){env.activeAdapters++;if(RecoveryService.OwnAdapter(adapter.Name))env.ownAdapterActive=true;}
   }
  }
  catch{unavailable.Add("сетевые интерфейсы");}
  try
  {
   // If the ProgID is unknown, GetTypeFromProgID returns null and CreateInstance throws, which the
   // outer catch records.
   dynamic policy=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
   // A rule must match every listed property. A rule with the same name but other settings is
   // ignored. The finally block releases the COM policy even when enumeration throws.
   try{foreach(dynamic rule in policy.Rules)if((string)rule.Name=="Paranoia Guard - VPN Drop Protection"&&(int)rule.Direction==2&&(int)rule.Action==0&&(int)rule.Protocol==256&&string.IsNullOrEmpty((string)rule.ApplicationName)&&string.IsNullOrEmpty((string)rule.ServiceName)&&(bool)rule.Enabled)env.ownFirewallActive=true;}
   finally{if(System.Runtime.InteropServices.Marshal.IsComObject(policy))System.Runtime.InteropServices.Marshal.ReleaseComObject(policy);}
  }
  catch{unavailable.Add("правило блокировки DorreTix");}
  // Only variable names are recorded, never their values.
  var proxyVariables=new List<string>();foreach(string name in new[]{"HTTP_PROXY","HTTPS_PROXY","ALL_PROXY"})if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))proxyVariables.Add(name);env.proxyVariables=proxyVariables.ToArray();
  try
  {
   string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"drivers/etc/hosts");
   // Files over 1 MiB are not read and are reported as over the limit.
   if(new FileInfo(path).Length<=1048576)
   {
    var checkedHosts=new HashSet<string>(hosts,StringComparer.OrdinalIgnoreCase);var found=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(string rawLine in File.ReadLines(path))
    {
     // Text after '#' is a comment. Splitting on a null separator splits on any whitespace.
     string line=rawLine.Split('#')[0];string[] parts=line.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);IPAddress ip;
     // Lines need an IP address first and at least one name after it.
     if(parts.Length<2||!IPAddress.TryParse(parts[0],out ip))continue;
     // Matching ignores case, and each name is recorded once.
     foreach(string name in parts.Skip(1))if(checkedHosts.Contains(name))found.Add(name);
    }
    // Sorting keeps the output order stable between runs.
    env.hostsOverrides=found.OrderBy(value=>value).ToArray();
   }
   else unavailable.Add("hosts: размер превышает лимит");
  }catch{unavailable.Add("hosts");}
  // Distinct removes labels added more than once, such as repeated process failures.
  env.unavailable=unavailable.Distinct().ToArray();return env;
 }
}
