using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static partial class ProxyLogonRecovery {
    private static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=60000,RecursionLimit=12};

    internal class Backup { public ParanoiaProxy.Snapshot settings; public string expected; public string expectedBypass; public string recoveryId; }
    private class Message { public string channel; public string recoveryId; public Backup backup; }
    private class ChannelResult { public string channel; public string status; }
    private class RecoveryResult {
        public int restored; public int preserved; public int failed; public int unknown;
        public bool dnsFlushed; public bool reportSaved; public long elapsedMs;
        public ChannelResult[] channels;
    }
    private class RecoveryReport {
        public int format; public string checkedAt; public string helperSha256; public string mode;
        public RecoveryResult result;
    }
    private static Message Input() {
        string line=Console.ReadLine();
        if(line==null||line.Length>80000)throw new InvalidDataException();
        return Json.Deserialize<Message>(Encoding.UTF8.GetString(Convert.FromBase64String(line)));
    }
    [STAThread]public static int Main(string[] args){
        try{
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});
            Console.SetError(new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)){AutoFlush=true});
            Console.SetIn(new StreamReader(Console.OpenStandardInput(),Encoding.UTF8));
            if(args.Length!=1)throw new InvalidDataException();
            object result;
            switch(args[0]){
                case "--self-test":result=SelfTest();break;
                case "--self-test-task":result=TaskSelfTest();break;
                case "--self-test-sockets":result=SocketSelfTest();break;
                case "--check":result=Check();break;
                case "--install":result=Install();break;
                case "--recover":result=Recover("application");break;
                case "--logon":result=Recover("logon");break;
                case "--arm":Arm(Input());result=new{armed=true};break;
                case "--disarm":Disarm(Input());result=new{disarmed=true};break;
                case "--uninstall":result=Uninstall();break;
                default:throw new InvalidDataException();
            }
            Console.WriteLine(Json.Serialize(result));
            RecoveryResult recovered=result as RecoveryResult;
            return args[0]=="--logon"&&recovered!=null?RecoveryExitCode(recovered):0;
        }catch(Exception e){ Console.Error.WriteLine("PG_LOGON_RECOVERY_FAILED"+((args.Length==1&&args[0]=="--self-test-task")?":"+e.GetType().Name+":"+e.HResult.ToString("X8")+":"+e.Message:"")); return 1; }
    }
}
