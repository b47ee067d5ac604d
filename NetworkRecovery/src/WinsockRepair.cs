/*
 * Runs a Winsock catalog reset through netsh behind a chain of checks, and self-tests it together
 * with WinHttpRepair.Repair. Run takes a RepairLock and builds a unique backup folder. It then
 * passes the real admin check, client guard, netsh runner and file writer into Execute. Execute
 * checks approval and admin rights, calls the guard, saves the catalog and the dump, and calls the
 * guard again. Only then does it issue the reset and turn the result into a report and a restart
 * flag. RepairTests drives both repair routines with recording fakes to check call order, counts
 * and every failure path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

public static class WinsockRepair {
 /// <summary>
 /// The self-test checks that this text mentions LSP, the reboot and that backups do not guarantee
 /// a full rollback, so edits must keep those phrases.
 /// </summary>
 public const string Warning="Сброс Winsock используется, если обычное восстановление не помогло.\r\n\r\nБудет сброшен каталог Winsock. Сторонние LSP-компоненты будут удалены из каталога; для некоторых сетевых программ может потребоваться восстановление или переустановка.\r\n\r\nПеред сбросом сохраняются диагностические копии каталога и конфигурации. Они не гарантируют полный откат сторонних компонентов.\r\n\r\nПосле сброса потребуется вручную перезагрузить компьютер. Сохраните работу и полностью закройте VPN-клиенты.\r\n\r\nВыполнить сброс Winsock?";
 /// <summary>
 /// Copies the stream into memory in 8 KB reads until end of stream. The cap is checked before each
 /// write, so exactly 1,048,576 bytes pass and one more byte throws. In Command that IOException
 /// surfaces wrapped in an AggregateException from Task.WaitAll.
 /// </summary>
 static async Task<byte[]> ReadBytes(Stream stream){using(var memory=new MemoryStream()){var buffer=new byte[8192];int read;while((read=await stream.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false))>0){if(memory.Length+read>1048576)throw new IOException("Превышен лимит вывода команды");memory.Write(buffer,0,read);}return memory.ToArray();}}
 /// <summary>
 /// Only three fixed netsh verbs pass the allow-list, so caller text never reaches the command
 /// line; the self-test feeds a chained "&amp; shutdown" string and expects rejection. Both pipes
 /// are drained concurrently before waiting, otherwise a child that fills one pipe would block and
 /// the 20-second wait would always time out. On timeout the kill is best-effort and its failure is
 /// swallowed so the timed-out result still returns.
 /// </summary>
 public static CommandResult Command(string arguments){if(arguments!="winsock show catalog" && arguments!="winsock dump" && arguments!="winsock reset")throw new InvalidOperationException("Недопустимая команда восстановления");using(var process=new System.Diagnostics.Process()){process.StartInfo=new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"netsh.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};process.Start();var standardOutput=ReadBytes(process.StandardOutput.BaseStream);var standardError=ReadBytes(process.StandardError.BaseStream);if(!process.WaitForExit(20000)){try{process.Kill();process.WaitForExit(1000);}catch{}return new CommandResult{ExitCode=-1,TimedOut=true,Output="Тайм-аут команды Windows"};}if(!Task.WaitAll(new Task[]{standardOutput,standardError},2000))throw new IOException("Не удалось завершить чтение ответа Windows");return new CommandResult{ExitCode=process.ExitCode,Output=NetworkCheck.DecodeCommand(standardOutput.Result)+NetworkCheck.DecodeCommand(standardError.Result)};}}
 /// <summary>
 /// Every side effect is injected so the tests can substitute fakes. A declined run returns a
 /// report with RestartRequired false and calls nothing. A non-administrator throws before the
 /// guard or any command runs.
 /// </summary>
 public static ResetResult Execute(bool approved,bool administrator,Action guard,Func<string,CommandResult> command,Action<string,string> save){if(!approved)return new ResetResult{Report="Сброс Winsock отменён."};if(!administrator)throw new InvalidOperationException("Для сброса Winsock запустите утилиту от администратора.");
  // A guard exception propagates before any netsh call. The catalog gate rejects a timeout,
  // truncation, a non-zero exit or blank output before saving, so nothing is written and the reset
  // never runs. An exception from save also propagates, leaving one command issued.
  guard();var catalog=command("winsock show catalog");if(catalog.TimedOut||catalog.Truncated||catalog.ExitCode!=0||string.IsNullOrWhiteSpace(catalog.Output))throw new InvalidOperationException("Не удалось сохранить каталог Winsock. Сброс не запускался.");save("winsock-catalog-before.txt",catalog.Output);
  // The same gate for the dump: the self-test shows an empty dump stops after two commands with
  // the reset not attempted.
  var backup=command("winsock dump");if(backup.TimedOut||backup.Truncated||backup.ExitCode!=0||string.IsNullOrWhiteSpace(backup.Output))throw new InvalidOperationException("Не удалось сохранить конфигурацию Winsock. Сброс не запускался.");save("winsock-before.txt",backup.Output);
  // The guard is called a second time just before the reset, so a condition that arises during the
  // backups still stops it; the tests show this leaves exactly two commands. An exception from the
  // reset command is not rethrown because the catalog state is unknown. It returns RestartRequired
  // true with only the exception type name and does not retry.
  guard();CommandResult result;try{result=command("winsock reset");}catch(Exception ex){return new ResetResult{RestartRequired=true,Report="Вызов сброса Winsock завершился ошибкой "+ex.GetType().Name+". Состояние не подтверждено. Сохраните работу, перезагрузите компьютер вручную и повторите проверку. Повторный сброс автоматически не запускается."};}
  // A timeout also requests a restart, since the reset may or may not have been applied.
  if(result.TimedOut)return new ResetResult{RestartRequired=true,Report="Команда сброса Winsock не завершилась вовремя; результат неизвестен. Сохраните работу, перезагрузите компьютер вручную и повторите проверку."};
  // A non-zero exit, such as 5 in the tests, is the only reset outcome with RestartRequired false.
  // The netsh output is appended to the report.
  if(result.ExitCode!=0)return new ResetResult{Report="Windows не подтвердила сброс Winsock (код "+result.ExitCode+").\r\n"+result.Output};
  // The report is built before it is saved, as the third file. A failed write is swallowed and a
  // note appended, so the confirmed outcome still reaches the caller.
  var outcome=new ResetResult{RestartRequired=true,Report="Windows подтвердила выполнение команды сброса Winsock.\r\n"+result.Output+"\r\nТРЕБУЕТСЯ ПЕРЕЗАГРУЗКА: сохраните работу и перезагрузите компьютер вручную, затем нажмите «Проверить». Восстановление интернета пока не подтверждено."};try{save("winsock-reset-result.txt",outcome.Report);}catch{outcome.Report+="\r\nНе удалось записать результат в файл; скопируйте этот отчёт.";}return outcome;}
 /// <summary>
 /// The lock is held for the whole Execute call. The folder name combines a UTC timestamp with the
 /// first 8 hex characters of a new GUID, so two runs in the same second still differ. The folder
 /// is created only inside the save delegate, so a run that fails before the first save creates
 /// none. Files are written as UTF-8 with a BOM.
 /// </summary>
 public static ResetResult Run(){using(new RepairLock()){string directory=Path.Combine(RecoveryService.BackupDirectory,"winsock-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));return Execute(true,RecoveryService.IsAdministrator(),RecoveryService.RequireClosedClients,Command,delegate(string file,string text){Directory.CreateDirectory(directory);File.WriteAllText(Path.Combine(directory,file),text,new System.Text.UTF8Encoding(true));});}}
}
public static class RepairTests {
 public static void Run(Action<bool> assert) {
  // state is shared by the read and write fakes, so each write is what later reads see.
  var initial=new WinHttpRepair.Snapshot{AccessType=3,Server="127.0.0.1:25349",Bypass="<local>"};var state=initial;
  int writes=0,saves=0;
  // The write fake throws when no save has happened yet, which enforces backup-before-write in
  // every scenario that reaches a write.
  Action<WinHttpRepair.Snapshot> write=delegate(WinHttpRepair.Snapshot value){if(saves==0)throw new Exception("missing backup");writes++;state=value;};
  // Happy path: one write changes AccessType from 3 to 1, after two saves.
  assert(WinHttpRepair.Repair(()=>state,write,e=>true,()=>{},b=>saves++)&&state.AccessType==1&&writes==1&&saves==2);
  // Snapshots Repair must leave untouched: AccessType 1, a non-loopback server, and a per-scheme
  // list that mixes loopback with a remote host.
  WinHttpRepair.Snapshot[] unchangedStates={new WinHttpRepair.Snapshot{AccessType=1},new WinHttpRepair.Snapshot{AccessType=3,Server="proxy.company.example:8080"},new WinHttpRepair.Snapshot{AccessType=3,Server="http=127.0.0.1:25349;https=remote.example:443"}};
  // After the unchanged cases, a probe returning false makes Repair return false without writing.
  foreach(var unchanged in unchangedStates){writes=saves=0;state=unchanged;assert(!WinHttpRepair.Repair(()=>state,write,e=>true,()=>{},b=>saves++)&&writes==0&&saves==0);}state=initial;writes=saves=0;assert(!WinHttpRepair.Repair(()=>state,write,e=>false,()=>{},b=>saves++)&&writes==0);
  // A failing backup propagates with no write.
  try{state=initial;writes=saves=0;WinHttpRepair.Repair(()=>state,write,e=>true,()=>{},b=>{throw new System.IO.IOException();});assert(false);}catch(System.IO.IOException){assert(writes==0);}
  // A guard exception stops Repair before any save.
  try{state=initial;writes=saves=0;WinHttpRepair.Repair(()=>state,write,e=>true,()=>{throw new InvalidOperationException();},b=>saves++);assert(false);}catch(InvalidOperationException){assert(writes==0&&saves==0);}
  // The third guard call swaps the server, and Repair must throw rather than overwrite the changed
  // setting.
  int guards=0;try{state=initial;writes=saves=0;WinHttpRepair.Repair(()=>state,write,e=>true,()=>{if(++guards==3)state=new WinHttpRepair.Snapshot{AccessType=3,Server="127.0.0.1:8080"};},b=>saves++);assert(false);}catch(InvalidOperationException){assert(writes==0&&state.Server=="127.0.0.1:8080");}
  // A probe that succeeds only on its first call makes Repair throw after one save and no write.
  int probes=0;try{state=initial;writes=saves=0;WinHttpRepair.Repair(()=>state,write,e=>++probes==1,()=>{},b=>saves++);assert(false);}catch(InvalidOperationException){assert(writes==0&&saves==1);}
  // A write that does not change state is detected: Repair throws after one write and one save.
  try{state=initial;writes=saves=0;WinHttpRepair.Repair(()=>state,delegate(WinHttpRepair.Snapshot value){writes++;},e=>true,()=>{},b=>saves++);assert(false);}catch(InvalidOperationException){assert(writes==1&&saves==1);}
  // The Winsock fakes record each netsh argument and each saved file name in order.
  var calls=new List<string>();var files=new List<string>();Func<string,CommandResult> ok=delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=0,Output="fixture result"};};Action<string,string> save=delegate(string name,string text){files.Add(name);};
  // Decline, non-admin and a failing first guard each leave calls empty.
  assert(!WinsockRepair.Execute(false,true,()=>{},ok,save).RestartRequired && calls.Count==0);
  try{WinsockRepair.Execute(true,false,()=>{},ok,save);assert(false);}catch(InvalidOperationException){assert(calls.Count==0);}
  try{WinsockRepair.Execute(true,true,()=>{throw new InvalidOperationException();},ok,save);assert(false);}catch(InvalidOperationException){assert(calls.Count==0);}
  var resetResult=WinsockRepair.Execute(true,true,()=>{},ok,save);
  // The full path issues catalog, dump, reset in that order and saves three files.
  assert(resetResult.RestartRequired && calls.Count==3 && calls[0]=="winsock show catalog" && calls[1]=="winsock dump" && calls[2]=="winsock reset");
  assert(files.Count==3 && files[0]=="winsock-catalog-before.txt" && files[1]=="winsock-before.txt" && resetResult.Report.Contains("Восстановление интернета пока не подтверждено"));
  calls.Clear(); files.Clear();
  // A failing save stops after the catalog command.
  try{WinsockRepair.Execute(true,true,()=>{},ok,(name,text)=>{throw new System.IO.IOException();});assert(false);}catch(System.IO.IOException){assert(calls.Count==1);}
  calls.Clear();
  // A non-zero exit, a timeout and truncation on the catalog each stop after one command.
  try{WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=1,Output="denied"};},save);assert(false);}catch(InvalidOperationException){assert(calls.Count==1);}
  calls.Clear();
  try{WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=0,TimedOut=true};},save);assert(false);}catch(InvalidOperationException){assert(calls.Count==1);}
  calls.Clear();
  try{WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=0,Truncated=true,Output="truncated"};},save);assert(false);}catch(InvalidOperationException){assert(calls.Count==1);}
  calls.Clear();
  try{WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=0,Output=arg=="winsock dump"?"":"catalog"};},save);assert(false);}catch(InvalidOperationException){assert(calls.Count==2);}
  calls.Clear();
  guards=0;
  // The second guard call throws after both backup commands.
  try{WinsockRepair.Execute(true,true,()=>{if(++guards==2)throw new InvalidOperationException();},ok,save);assert(false);}catch(InvalidOperationException){assert(calls.Count==2);}
  calls.Clear();
  // Reset outcomes follow: non-zero exit, timeout, thrown exception, then a failed result write.
  resetResult=WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=arg=="winsock reset"?5:0,Output="fixture"};},save);
  assert(!resetResult.RestartRequired && calls.Count==3 && resetResult.Report.Contains("не подтвердила"));
  calls.Clear();
  resetResult=WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);return new CommandResult{ExitCode=0,TimedOut=arg=="winsock reset",Output="fixture"};},save);
  assert(resetResult.RestartRequired && calls.Count==3 && resetResult.Report.Contains("неизвестен"));
  calls.Clear();
  resetResult=WinsockRepair.Execute(true,true,()=>{},delegate(string arg){calls.Add(arg);if(arg=="winsock reset")throw new System.IO.IOException();return new CommandResult{ExitCode=0,Output="fixture"};},save);
  assert(resetResult.RestartRequired && calls.Count==3 && resetResult.Report.Contains("не подтверждено"));
  resetResult=WinsockRepair.Execute(true,true,()=>{},ok,(name,text)=>{if(name=="winsock-reset-result.txt")throw new System.IO.IOException();});
  assert(resetResult.RestartRequired && resetResult.Report.Contains("Не удалось записать"));
  assert(WinsockRepair.Warning.Contains("LSP") && WinsockRepair.Warning.Contains("перезагрузить") && WinsockRepair.Warning.Contains("не гарантируют полный откат"));
  // A chained argument string fails the allow-list before any process starts.
  try{WinsockRepair.Command("winsock reset & shutdown /r /t 0");assert(false);}catch(InvalidOperationException){assert(true);}
  // A second RepairLock taken on another thread while one is held throws
  // InvalidOperationException.
  using(var held=new RepairLock()){bool blocked=Task.Run(delegate{try{using(new RepairLock())return false;}catch(InvalidOperationException){return true;}}).Result;assert(blocked);}
 }
}
/// <summary>
/// All five repair areas default to enabled.
/// </summary>
public sealed class RepairOptions { public bool Proxy=true,Dns=true,Firewall=true,Adapters=true,WinHttp=true; }
