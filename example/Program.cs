/*
 * Runs a loopback demo in three stages. A TcpServer listens on the port from the first argument
 * (default 9000), a TcpClient connects, sends one Greeting and then this program's own assembly as
 * a file, and the main thread waits until both server handlers have fired or ten seconds pass. It
 * then prints the file list of the folder from the second argument (default: the program's
 * folder). Finally it shows a form framed by a BorderForm that follows the form's moves and
 * resizes.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Evraro.Updater;
using Evraro.Windows.Forms;
using TALVANEX.Entity;
using TALVANEX.Net;
using Form = Evraro.Windows.Forms.Form;

// Example: Example.exe [port] [folder]
public class Greeting : IMsg
{
    public int ID { get { return 1; } }
    public string Text { get; set; }
    public int Count { get; set; }
}

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 9000;
        string folder = Path.GetFullPath(args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/', '\\');

        // A count of 2 matches the two handlers below, one Signal each; Wait returns when both
        // have run or after the 10 second timeout.
        var done = new CountdownEvent(2);
        var server = new TcpServer();
        server.Received += (client, id, reader) =>
        {
            var msg = new Greeting();
            string err;
            reader.ReadObj(msg, out err);
            Console.WriteLine("server received message {0}: Text={1} Count={2}", id, msg.Text, msg.Count);
            done.Signal();
        };
        server.ReceivedFile += (client, path, name) =>
        {
            // The handler's path and name are joined by plain concatenation to reach the stored
            // file.
            Console.WriteLine("server received file {0} ({1} bytes)", name, new FileInfo(path + name).Length);
            done.Signal();
        };
        server.Listen("127.0.0.1", port);
        var tcp = new TcpClient();
        tcp.Connect("127.0.0.1", port);
        tcp.Send(new Greeting { Text = "hello", Count = 3 });
        tcp.SendFile(typeof(Program).Assembly.Location, "received/");
        done.Wait(10000);
        tcp.Dispose();
        server.Dispose();

        Console.WriteLine("files in {0}:", folder);
        // The list is one run of elements, so each "/><" boundary gets a line break to print one
        // element per line.
        Console.WriteLine(FileDeal.GetFileList(new DirectoryInfo(folder), folder).Replace("/><", "/>" + Environment.NewLine + "<"));

        var content = new Form { Text = "Evraro", Width = 400, Height = 300, StartPosition = FormStartPosition.CenterScreen };
        content.Controls.Add(new Label { Text = "Content framed by a BorderForm", AutoSize = true, Top = 20, Left = 20 });
        var border = new BorderForm(content) { Padding = new Padding(10) };
        content.Move += (s, e) => border.SyncToMe();
        content.Resize += (s, e) => border.SyncToMe();
        content.Load += (s, e) => border.Show();
        // The border is brought up on Load and synced again once shown; BringToFront keeps the
        // content above its frame.
        content.Shown += (s, e) => { border.SyncToMe(); content.BringToFront(); };
        Application.Run(content);
    }
}
