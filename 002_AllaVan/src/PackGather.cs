/*
 * Merges paths from several separately launched processes into one list. The first to create the
 * named mutex listens on a named pipe, while later ones send their path and get null back.
 */
namespace AllaVan {
    using System; using System.Collections.Generic; using System.IO; using System.IO.Pipes; using System.Text; using System.Threading;
    internal static class PackGather {
        const string PipeName="EvmeDexPack",MutexName=@"Local\EvmeDexPackGate";
        internal static List<string> Collect(string first){
            bool owner;
            var gate=new Mutex(true,MutexName,out owner);
            // If the collector cannot be reached, this process handles its own path alone.
            if(!owner){gate.Dispose();if(Send(first))return null;return new List<string>{first};}
            try{
                // Collection stops after 15 seconds in total, or earlier when no sender connects
                // within 1.5 seconds at first, or within 0.8 seconds after each received path.
                var paths=new List<string>{first};DateTime end=DateTime.UtcNow.AddSeconds(15);int wait=1500;
                while(DateTime.UtcNow<end){
                    string path=Receive(wait);if(path==null)break;
                    // Blank lines and duplicates ignoring case are dropped.
                    if(path.Length>0&&!paths.Exists(p=>p.Equals(path,StringComparison.OrdinalIgnoreCase)))paths.Add(path);
                    wait=800;
                }
                return paths;
            }finally{gate.ReleaseMutex();gate.Dispose();}
        }
        static string Receive(int waitMilliseconds){
            // A new server instance is created for each path, and it reads a single line.
            using(var pipe=new NamedPipeServerStream(PipeName,PipeDirection.In,-1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous)){
                var waiting=pipe.BeginWaitForConnection(null,null);if(!waiting.AsyncWaitHandle.WaitOne(waitMilliseconds))return null;
                pipe.EndWaitForConnection(waiting);
                using(var reader=new StreamReader(pipe,Encoding.UTF8))return (reader.ReadLine()??"").Trim();
            }
        }
        static bool Send(string path){
            try{
                using(var pipe=new NamedPipeClientStream(".",PipeName,PipeDirection.Out)){pipe.Connect(3000);
                    // Waiting for the drain keeps the sender from closing the pipe before the
                    // collector has read the line.
                    var data=Encoding.UTF8.GetBytes(path+"\n");pipe.Write(data,0,data.Length);pipe.Flush();pipe.WaitForPipeDrain();}return true;
            }catch(Exception){return false;}
        }
    }
}
