// Stand-in for the game engine JalrolixCore.dat. It is a managed program, so that Mono runs it
// without a run bit after the launcher has downloaded it. It writes the arguments it got to
// engine.log in the game folder and exits.
class Engine{static void Main(string[] args){System.IO.File.AppendAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"engine.log"),string.Join(" ",args)+"\n");}}
