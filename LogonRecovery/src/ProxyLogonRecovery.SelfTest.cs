using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
internal static partial class ProxyLogonRecovery
{
    static object SelfTest()
    {
        int count=0; string expected="http=127.0.0.1:25349;https=127.0.0.1:25349";
        foreach(string variant in new string[]{"dead","live","unknown","foreign","inactive","pac","bypass","race","unconfirmed","saved-live","saved-dead","saved-unknown","saved-own"})
        {
            var before=new Backup{settings=new ParanoiaProxy.Snapshot{Flags=1u},expected=expected,expectedBypass="<local>",recoveryId=Guid.NewGuid().ToString("D")};
            var current=new ParanoiaProxy.Snapshot{Flags=3u,Server=expected,Bypass="<local>"};
            int writes=0,reads=0;
            if(variant=="foreign")current.Server="127.0.0.1:8888";
            if(variant=="inactive")current.Flags=1u;
            if(variant=="pac"){current.Flags=7u;current.AutoConfig="https://corp.example/pac";}
            if(variant=="bypass")current.Bypass="<local>;user.example";
            if(variant.StartsWith("saved-")){
                before.settings.Flags=3u;
                before.settings.Server=variant=="saved-own"?expected:"127.0.0.1:8888";
            }
            Func<ParanoiaProxy.Snapshot> read=delegate{
                reads++;
                if(variant=="race"&&reads>1)current.Server="127.0.0.1:8888";
                if(variant=="unconfirmed"&&writes>0)current.Server="127.0.0.1:8888";
                return current;
            };
            Action<ParanoiaProxy.Snapshot> write=delegate(ParanoiaProxy.Snapshot s){current=s;writes++;};
            Func<int,bool?> probe=delegate(int port){
                if(port==8888)return variant=="saved-live"?true:variant=="saved-unknown"?(bool?)null:false;
                return variant=="live"?true:variant=="unknown"?(bool?)null:false;
            };
            string result=RecoverOne(before,read,write,probe);
            // Only exact no-route failure may remove ownership.
            // Blocker-only state and change-as-we-looked stream races
            // are preserved.
            if((result=="restored")!=(variant=="dead"||variant=="pac"||variant=="bypass"||variant.StartsWith("saved-")))throw new Exception("lifecycle recovery matrix");count++;
            if(writes!=(variant=="dead"||variant=="pac"||variant=="bypass"||variant.StartsWith("saved-")||variant=="unconfirmed"?1:0))throw new Exception("lifecycle write accounting");count++;
            if(variant=="pac"&&(current.AutoConfig==null||(current.Flags&4u)==0))throw new Exception("lifecycle preserved foreign PAC");
            if(variant=="bypass"&&current.Bypass!="<local>;user.example")throw new Exception("lifecycle preserved changed bypass");
            if((variant=="saved-live"||variant=="saved-unknown")&&(current.Flags&2u)==0)throw new Exception("dead pre-existing proxy restored over blocker writer");
            if((variant=="saved-dead"||variant=="saved-own")&&(current.Flags&2u)!=0)throw new Exception("live guard proxy survived dead saved generation");
        }
        if(Parse("bad")!=null||Parse(new string('x',60001))!=null||Parse("{\"settings\":{\"Flags\":16}} ")!=null)throw new Exception("unknown backup fields were ignored");count++;
        if(Id("bad")||!Id(Guid.NewGuid().ToString("D"))||!Channel("vpn")||!Channel("external")||Channel("other"))
            throw new Exception("logon lifecycle recovery identity");count++;
        string installed=Path.Combine(DirectoryPath,"dorretix-logon-"+new string('a',64)+".exe");
        if(!OwnedPath(installed)||!OwnedCommand("\""+installed+"\" --recover")||OwnedCommand("\""+installed+"\" --uninstall")||OwnedPath(Path.Combine(DirectoryPath,"foreign.exe")))
            throw new Exception("logon lifecycle ownership parser");count++;
        if(!OwnedCommand("\""+installed+"\" --logon")||OwnedCommand("\""+installed+"\" --logon --uninstall"))
            throw new Exception("exact cut-over logon command ownership");count++;
        if(!OwnedDefinition(Source,Sid,3,0,1,0,installed,"--recover"))
            throw new Exception("logon recovery task ownership");count++;
        if(!OwnedDefinition(Source,Sid,3,0,1,0,installed,"--logon"))
            throw new Exception("logon cut-over task ownership");count++;
        foreach(string bad in new string[]{"source","sid","system","elevated","extra-action","foreign-path","args"})
        {
            if(OwnedDefinition(bad=="source"?"foreign":Source,bad=="sid"?"S-1-5-18":Sid,bad=="system"?5:3,bad=="elevated"?1:0,bad=="extra-action"?2:1,0,bad=="foreign-path"?Path.Combine(Root,"foreign.exe"):installed,bad=="args"?"--uninstall":"--recover"))
                throw new Exception("foreign logon task was accepted: "+bad);count++;
        }
        using(var ownership=ProxyOwnership.Acquire())
        using(var nested=ProxyOwnership.Acquire()){}
        count++;
        foreach(string variant in new string[]{"missing-file","corrupt-file","legacy-file","new-file","empty","invalid","live"})
        {
            var before=new Backup{settings=new ParanoiaProxy.Snapshot{Flags=9u,Server="corp.example:8000",Bypass="<local>;corp"},expected=expected,expectedBypass="<local>",recoveryId=Guid.NewGuid().ToString("D")};
            string record=variant=="empty"||variant=="invalid"?null:Json.Serialize(before);
            string file=variant=="corrupt-file"||variant=="invalid"?"bad":null;
            if(variant=="legacy-file"||variant=="new-file"){before.recoveryId=variant=="legacy-file"?null:Guid.NewGuid().ToString("D");file=Json.Serialize(before);}
            var current=new ParanoiaProxy.Snapshot{Flags=3u,Server=expected,Bypass="<local>"};
            int cleared=0,writes=0;
            Func<ParanoiaProxy.Snapshot> read=delegate{return current;};
            Action<ParanoiaProxy.Snapshot> write=delegate(ParanoiaProxy.Snapshot s){current=s;writes++;};
            Func<int,bool?> probe=delegate{return variant=="live";};
            Action<string> clear=delegate{cleared++;};
            string result=RecoverStored(file,record,read,write,probe,clear,clear);
            // Without a readable record, or while the proxy is live, nothing is restored.
            bool owned=variant!="empty"&&variant!="invalid"&&variant!="live";
            if((result=="restored")!=owned||writes!=(owned?1:0)||cleared!=(owned?2:0))throw new Exception("persisted lifecycle recovery matrix");count++;
            if(owned){
                // Restoration is exact, including the WPAD/auto-detection flags.
                if(current.Flags!=9u||current.Server!=before.settings.Server||current.Bypass!=before.settings.Bypass)
                    throw new Exception("persisted full settings restoration");
            }
        }
        string first=Guid.NewGuid().ToString("D");string second=Guid.NewGuid().ToString("D");
        var live=new Backup{settings=new ParanoiaProxy.Snapshot{Flags=1u},expected=expected,recoveryId=second};
        if(Parse(Json.Serialize(live)).recoveryId==first)throw new Exception("stale persisted generation won");count++;
        foreach(bool file in new bool[]{false,true})
        {
            var record=new Backup{settings=new ParanoiaProxy.Snapshot{Flags=9u,Bypass="file"},expected=expected,recoveryId=Guid.NewGuid().ToString("D")};
            var old=new Backup{settings=new ParanoiaProxy.Snapshot{Flags=1u,Bypass="registry"},expected="http=127.0.0.1:25350;https=127.0.0.1:25350",recoveryId=Guid.NewGuid().ToString("D")};
            var state=new ParanoiaProxy.Snapshot{Flags=3u,Server=file?old.expected:record.expected,Bypass="<local>"};
            if(RecoverStored(Json.Serialize(record),Json.Serialize(old),delegate{return state;},delegate(ParanoiaProxy.Snapshot s){state=s;},delegate{return false;},delegate{},delegate{})!="restored"||state.Bypass!=(file?"registry":"file"))throw new Exception("old selected generation mixed with current values");count++;
        }
        foreach(string final in new string[]{"restored","unknown","retry","live","external","empty"})
        {
            int calls=0,waits=0;
            bool retries=final=="restored"||final=="unknown"||final=="retry";
            string result=RecoverWithRetries(delegate{calls++;return final;},delegate{waits++;});
            if(result!=final||calls!=(retries?3:1)||waits!=(retries?2:0))
                throw new Exception("bounded logon recovery sequence");count++;
        }
        if(RecoveryExitCode(new RecoveryResult{restored=1})!=0||RecoveryExitCode(new RecoveryResult{preserved=1})!=0||RecoveryExitCode(new RecoveryResult{failed=1})==0||RecoveryExitCode(new RecoveryResult{unknown=1,preserved=1})==0)throw new Exception("recovery exit policy");count++;
        return new{ok=true,count=count,remained=false};
    }
    static object SocketSelfTest()
    {
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        int port=((IPEndPoint)listener.LocalEndpoint).Port;
        string value="http=127.0.0.1:"+port+";https=127.0.0.1:"+port;
        var backup=new Backup{settings=new ParanoiaProxy.Snapshot{Flags=9u},expected=value,expectedBypass="<local>"};
        var current=new ParanoiaProxy.Snapshot{Flags=3u,Server=value,Bypass="<local>"};
        int writes=0;
        Func<ParanoiaProxy.Snapshot> read=delegate{return current;};
        Action<ParanoiaProxy.Snapshot> write=delegate(ParanoiaProxy.Snapshot s){current=s;writes++;};
        try{
            Assert(RecoverOne(backup,read,write,ProbePort)=="live"&&writes==0);
        }finally{listener.Stop();}
        var timer=Stopwatch.StartNew();
        string pending=RecoverOne(backup,read,write,ProxyGuardian.PortOpen);
        long prepareMilliseconds=timer.ElapsedMilliseconds;
        Assert(pending=="unknown"||pending=="restored");
        current=new ParanoiaProxy.Snapshot{Flags=3u,Server=value,Bypass="<local>"};writes=0;
        timer.Restart();
        Assert(RecoverOne(backup,read,write,ProbePort)=="restored"&&writes==1&&current.Flags==9u);
        long activationMilliseconds=timer.ElapsedMilliseconds;
        return new{ok=true,live=true,nonblocking=true,dead=true,unknown=pending=="unknown",prepareMilliseconds=prepareMilliseconds,activationMilliseconds=activationMilliseconds,remained=false,count=0};
    }
    static object TaskSelfTest()
    {
        string name=TaskName+" self-test";
        Assert(RegisterTask(Process.GetCurrentProcess().MainModule.FileName,name,true));
        dynamic scheduler=Scheduler();
        try{
            dynamic root=scheduler.GetFolder("\\");
            Assert(Existing(root,name)!=null);
            root.DeleteTask(name,0);
            Assert(Existing(root,name)==null);
        }finally{if(Marshal.IsComObject(scheduler))Marshal.FinalReleaseComObject(scheduler);}
        return new{ok=true,registered=true,deleted=true,remained=false};
    }
}
