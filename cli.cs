using System.IO; using System.IO.Pipes;
class C { static void Main() { using (var c = new NamedPipeClientStream(".", "SecurePrintPipe", PipeDirection.In)) { c.Connect(5000); System.Console.WriteLine(new StreamReader(c).ReadLine()); } } }
